/* Stand-in for the licence library ams2004.dll that LicenseWrapperSimple imports. Lic_ErrorCode
 * gives 0 for every number, so the refusal of the licence client stand-in reaches the engine as it
 * is. */

int Lic_ErrorCode(int x)
{
    return 0;
}
