/*
 * The owner that the control program hands to an SDK type, and the SDK type that reports it.
 */
namespace SOLNOTEC.SDK
{
    public interface ICPLLCOwner
    {
    }

    public interface ICPLLCType
    {
        ICPLLCOwner getOwner();
    }
}
