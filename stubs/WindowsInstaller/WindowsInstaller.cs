// Stand-in for the enums of the Windows Installer COM type library ("Microsoft Windows Installer
// Object Library", msi.dll), which is no package and only exists on Windows. The code talks to the
// Installer objects through `dynamic` (COM late binding); it only needs these constants, with the
// values Windows Installer documents. Without msi.dll (Linux/Mono) the ProgID
// "WindowsInstaller.Installer" is not found and the callers' own error handling applies.
namespace WindowsInstaller
{
    public enum MsiReadStream
    {
        msiReadStreamInteger = 0,
        msiReadStreamBytes = 1,
        msiReadStreamAnsi = 2,
        msiReadStreamDirect = 3
    }

    public enum MsiTransformError
    {
        msiTransformErrorNone = 0
    }

    public enum MsiColumnInfo
    {
        msiColumnInfoNames = 0,
        msiColumnInfoTypes = 1
    }
}
