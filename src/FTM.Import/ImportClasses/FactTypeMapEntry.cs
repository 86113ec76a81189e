/*
 * Pairs one text label with a fact type ID, both set once through the constructor.
 */
using FTM.Data.DB;
using TaldaTor.Shared.Interfaces;

namespace FTM.Import
{
    class FactTypeMapEntry
    {
        public string Label;
        public FactTypeID FactTypeID;

        public FactTypeMapEntry(string label, FactTypeID ftID)
        {
            Label = label;
            FactTypeID = ftID;
        }
    }
}
