/* Stand-in for the licence client library LicManCliWrapper2004.dll that LicenseWrapperSimple
 * imports. It stands for a licence server that always refuses: no request is ever granted. */

#define LICENSE_REFUSED 1

int RequestLicenseWin(int rndNum, const char *moduleName, const char *subModuleName,
                      int versionMajor, int versionMinor, int maxNode1, int maxNode2,
                      const char *maxNode3, const char *maxNode4, int startTimer)
{
    return LICENSE_REFUSED;
}

void ReleaseLicenseWin(const char *moduleName, const char *subModuleName)
{
}
