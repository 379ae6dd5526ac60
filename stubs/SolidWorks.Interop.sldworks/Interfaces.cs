// Stand-in for SOLIDWORKS's interop assembly SolidWorks.Interop.sldworks (not SOLIDWORKS's own
// file): only the members that the add-in calls, under the names and forms its code uses.
namespace SolidWorks.Interop.sldworks
{
    public interface ISldWorks
    {
        object ActiveDoc { get; }
        string GetCurrentLanguage();
        bool SetAddinCallbackInfo2(long ModuleHandle, object AddinCallbacks, int Cookie);
        ITaskpaneView CreateTaskpaneView3(object ImageList, string ToolTip);
        int SendMsgToUser2(string Message, int Icon, int Buttons);
        bool SetUserPreferenceIntegerValue(int UserPreferenceValue, int Value);
        IModelDoc2 LoadFile4(string FileName, string ArgString, object ImportData, ref int Errors);
    }

    public interface ITaskpaneView
    {
        bool DisplayWindowFromHandlex64(long WindowHandle);
        bool DeleteView();
    }

    public interface IModelDoc2
    {
        string GetTitle();
        int GetType();
        IModelDocExtension Extension { get; }
        bool SaveBMP(string FileNameIn, int WidthIn, int HeightIn);
    }

    public interface IModelDocExtension
    {
        bool SaveAs(string Name, int Version, int Options, object ExportData, ref int Errors, ref int Warnings);
    }
}
