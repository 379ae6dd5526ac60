// Stand-in for SOLIDWORKS's interop assembly SolidWorks.Interop.swpublished (not SOLIDWORKS's own
// file): only the interface the add-in implements, in the form the add-in's code uses.
namespace SolidWorks.Interop.swpublished
{
    public interface ISwAddin
    {
        bool ConnectToSW(object ThisSW, int Cookie);
        bool DisconnectFromSW();
    }
}
