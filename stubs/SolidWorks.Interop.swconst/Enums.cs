// Stand-in for SOLIDWORKS's interop assembly SolidWorks.Interop.swconst (not SOLIDWORKS's own
// file): only the enumeration members that the add-in and the host stand-in use.
namespace SolidWorks.Interop.swconst
{
    public enum swDocumentTypes_e { swDocNONE = 0, swDocPART = 1, swDocASSEMBLY = 2, swDocDRAWING = 3 }
    public enum swUserPreferenceIntegerValue_e { swStepAP = 75 }
    public enum swSaveAsVersion_e { swSaveAsCurrentVersion = 0 }
    public enum swSaveAsOptions_e { swSaveAsOptions_Silent = 1 }
    public enum swMessageBoxIcon_e { swMbStop = 4 }
    public enum swMessageBoxBtn_e { swMbOk = 2 }
    public enum swFileLoadError_e { swGenericError = 1, swFileNotFoundError = 2 }
    public enum swFileSaveError_e { swGenericSaveError = 1 }
}
