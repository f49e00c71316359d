/*
 * Contract for a source that supplies an array of reference strings.
 */
namespace rallavio.unitman
{
    public interface IReferencesHelper
    {
        string[] GetReferences();
    }
}
