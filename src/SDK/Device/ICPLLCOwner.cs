/*
 * What an SDK device wrapper knows of the paired device that owns it.
 */
namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Owner of an SDK device wrapper; every paired device is one.
    /// </summary>
    public interface ICPLLCOwner
    {
    }
}
