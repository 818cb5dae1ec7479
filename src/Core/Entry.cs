/*
 * Data holders that the catalog parser fills: Cost pairs an item name with an amount, and Entry
 * holds a prefab with its name, station, costs and drops.
 */
using System.Collections.Generic;

namespace DvergrBuild.Core
{
    public sealed class Cost
    {
        public string Item = "";
        public int Amount;
    }

    public sealed class Entry
    {
        public string Prefab = "";
        public string Name = "";
        public Station Station;
        public List<Cost> Costs = new List<Cost>();
        public List<Cost> Drops = new List<Cost>();
    }
}
