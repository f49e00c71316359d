/*
 * Kinds of database message, numbered by declaration order from Result at 0 to ListResourceHistory
 * at 17; inserting or reordering members changes those numbers.
 */
namespace rallavio.unitman.message
{
  public enum UnitmanDBMessages
  {
    Result,
    ListHostUnits,
    ListResourcesDictionary,
    UpdateResourcesState,
    UpdateUnitsState,
    ListUnitFiles,
    UpdateUnitFiles,
    ListSignatures,
    NotifyUnitsUpdated,
    ListHosts,
    UpdateHosts,
    ListUnitTypes,
    UpdateUnitType,
    ListUnits,
    ListLinks,
    UpdateUnit,
    DynamicUnit,
    ListResourceHistory,
  }
}
