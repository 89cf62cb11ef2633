using System;
using System.Text;
using System.Runtime.InteropServices;

namespace LANNOLOR.FloodMapping.Engine
{
/// <summary>
/// Simple Wrapper like the LicenseManager but using DLL.
/// Attention: 64 Bit licenses not Suppoted.
/// </summary>
internal static class LicenseWrapperSimple
{
    /// <summary>
    /// The name of the License-Management DLL.
    /// </summary>
    private const string LicPath = "LicManCliWrapper2004.dll";
    // This function must be included to use clr assemblies with standalone clients
    static LANNOLOR.DHIfl.LANNOLORImportBase _dmyImportBase = new LANNOLOR.DHIfl.LANNOLORImportBase();

    #region Externals


    /// <summary>
    /// Exchanges the license's number.
    /// </summary>
    /// <param name="x"></param>
    /// <returns></returns>
    [DllImport("ams2004.dll", EntryPoint = "Lic_ErrorCode", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
    private static extern Int32 _mzIntScramble(Int32 x);
    /// <summary>
    /// Confirms a license module 
    /// </summary>
    /// <returns></returns>
    [DllImport("LicManCliWrapper2004.dll", EntryPoint = "ConfirmAllLicensesWin")]
    private static extern int _ConfirmAllLicensesWin();

    /// <summary>
    /// Gets the Error Message
    /// </summary>
    /// <param name="errNum"></param>
    /// <param name="errMsg"></param>
    [DllImport("LicManCliWrapper2004.dll", EntryPoint = "GetErrMsg")]
    private static extern Int32 _GetErrMsg(Int32 errNum, [MarshalAs(UnmanagedType.LPStr)] StringBuilder errMsg);

    /// <summary>
    /// Releases all Licensemodules
    /// </summary>
    [DllImport("LicManCliWrapper2004.dll", EntryPoint = "ReleaseAllLicensesWin")]
    private static extern void _ReleaseAllLicensesWin();

    /// <summary>
    /// Releases a Licensemodules
    /// </summary>
    [DllImport("LicManCliWrapper2004.dll", EntryPoint = "ReleaseLicenseWin")]
    private static extern void _ReleaseAllLicensesWin(string moduleName, string subModuleName);
    /// <summary>
    /// Requests a Licensemodules and initializes a Demostart
    /// </summary>
    [DllImport("LicManCliWrapper2004.dll", EntryPoint = "RequestLicenseWin")]
    private static extern int _RequestLicenseWin(int rndNum, string moduleName, string subModuleName,
                                                  int versionMajor, int versionMinor, int maxNode1, int maxNode2, string maxNode3, string maxNode4, int startTimer);

    /// <summary>
    /// Returns the max number of nodes to use with flex
    /// </summary>
    [DllImport("LicManCliWrapper2004.dll", EntryPoint = "GetMaxNodesByModuleName")]
    private static extern int _GetMaxNodesByModuleName(

           string moduleName,

           out Int64 maxNode1,

           out Int64 maxNode2,

           StringBuilder maxNode3, //due to marshaling you can´t return a string with  byRef like: ref string maxNode3, 
           StringBuilder maxNode4  //so use StringBuilder function to allocate char[] something that is not a constant string.


        );
    #endregion

    #region LicMgrWrapper Members
    /// <summary>
    /// Confirms all licenses
    /// </summary>
    /// <returns></returns>
    internal static int ConfirmAllLicensesWin()
    {
      // Returns the native result code as it is. GetErrMsg turns a code into readable text.
      return _ConfirmAllLicensesWin();
    }
    /// <summary>
    /// Report an Error based on the Codenumber
    /// </summary>
    /// <param name="errNum"></param>
    /// <param name="errMsg"></param>
    /// <returns></returns>
    internal static int GetErrMsg(int errNum, out string errMsg)
        {
            // The buffer is pre-sized to 256 chars so the native side has room to write the
            // message.
            StringBuilder msg = new StringBuilder(256);
            int retVal = _GetErrMsg(errNum, msg);
            errMsg = msg.ToString();
      return retVal;
    }
    /// <summary>
    /// Releases all the Licenses
    /// </summary>
    internal static void ReleaseAllLicensesWin()
    {
      _ReleaseAllLicensesWin();
    }
    /// <summary>
    /// Releases a licensemodule
    /// </summary>
    /// <param name="moduleName">Name of the module to be released</param>
    /// <param name="subModuleName">The optional name of a submodule of the module</param>
    internal static void ReleaseLicenseWin(string moduleName, string subModuleName)
    {
      _ReleaseAllLicensesWin(moduleName, subModuleName);
    }

    /// <summary>
    /// Requests a License and Starts a Demotimer
    /// </summary>
    /// <param name="rndNum"></param>
    /// <param name="moduleName"></param>
    /// <param name="subModuleName"></param>
    /// <param name="versionMajor"></param>
    /// <param name="versionMinor"></param>
    /// <param name="maxNode1"></param>
    /// <param name="maxNode2"></param>
    /// <param name="maxNode3"></param>
    /// <param name="maxNode4"></param>
    /// <param name="startTimer"></param>
    /// <returns></returns>
    internal static int RequestLicenseWin(int rndNum, string moduleName, string subModuleName,
                                           long versionMajor, long versionMinor, long maxNode1, long maxNode2, string maxNode3, string maxNode4, int startTimer)
        {
            // The version and node limits are narrowed from long to int before the native call, so
            // values above Int32 are truncated.
            int retVal = _RequestLicenseWin(rndNum, moduleName, subModuleName,
                                           (int)versionMajor, (int)versionMinor, (int)maxNode1, (int)maxNode2, maxNode3, maxNode4, startTimer);
      // The scrambled value of rndNum is subtracted from the native result, so callers see the
      // adjusted code.
      retVal -= _mzIntScramble(rndNum);
      return retVal;
    }

    /// <summary>
    /// Gets the maximum number of nodes from the Licensestring.
    /// </summary>
    /// <param name="moduleName"></param>
    /// <param name="maxNode1"></param>
    /// <param name="maxNode2"></param>
    /// <param name="maxNode3"></param>
    /// <param name="maxNode4"></param>
    internal static void GetMaxNodesByModuleName(string moduleName, out Int64 maxNode1, out Int64 maxNode2, out string maxNode3, out string maxNode4)
     {
            // Both string buffers are pre-sized to 256 chars so the native side can write into
            // them; they are read back after the call.
            StringBuilder node3 = new StringBuilder(256); //pre-allocate space for strings that can be returned so it is writeable.
            StringBuilder node4 = new StringBuilder(256);
            _GetMaxNodesByModuleName(moduleName, out maxNode1, out maxNode2, node3, node4);
            maxNode3 = node3.ToString();
            maxNode4 = node4.ToString();
    }
#endregion
}
}
