// A plain stand-in of Visual Studio's interop services and automation model (Shell.Interop, EnvDTE),
// for running the extension outside Visual Studio: only the members the extension calls.
using System;

namespace Microsoft.VisualStudio.Shell.Interop
{
    public interface IVsWindowFrame { int Show(); }

    public interface SVsActivityLog { }
    public interface IVsActivityLog { int LogEntry(uint actType, string pszSource, string pszDescription); }
    public enum __ACTIVITYLOG_ENTRYTYPE { ALE_ERROR = 1, ALE_WARNING = 2, ALE_INFORMATION = 3 }

    public enum OLEMSGICON { OLEMSGICON_NOICON = 0, OLEMSGICON_CRITICAL = 1, OLEMSGICON_QUERY = 2, OLEMSGICON_WARNING = 3, OLEMSGICON_INFO = 4 }
    public enum OLEMSGBUTTON { OLEMSGBUTTON_OK = 0, OLEMSGBUTTON_OKCANCEL = 1 }
    public enum OLEMSGDEFBUTTON { OLEMSGDEFBUTTON_FIRST = 0, OLEMSGDEFBUTTON_SECOND = 1 }

    public interface SDTE { }
    public interface SVsSolution { }
    public interface IVsSolution { int GetSolutionInfo(out string pbstrSolutionDirectory, out string pbstrSolutionFile, out string pbstrUserOptsFile); }

    public interface SVsDifferenceService { }
    [Flags]
    public enum __VSDIFFSERVICEOPTIONS : uint { VSDIFFOPT_DetectBinaryFiles = 0x1, VSDIFFOPT_LeftFileIsTemporary = 0x10, VSDIFFOPT_RightFileIsTemporary = 0x20 }
    public interface IVsDifferenceService
    {
        IVsWindowFrame OpenComparisonWindow2(string leftFileMoniker, string rightFileMoniker, string caption, string Tooltip, string leftLabel, string rightLabel, string inlineLabel, string roles, uint grfDiffOptions);
    }
}

namespace EnvDTE
{
    public interface Document { string FullName { get; } object Selection { get; } ProjectItem ProjectItem { get; } }
    public interface TextSelection { string Text { get; } }
    public interface ProjectItem { Project ContainingProject { get; } }
    public interface Project { string FullName { get; } }
    public interface Solution { string FullName { get; } }
}

namespace EnvDTE80
{
    public interface DTE2 { EnvDTE.Document ActiveDocument { get; } EnvDTE.Solution Solution { get; } }
}
