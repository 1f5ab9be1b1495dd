namespace CbReg
{
    /// <summary>
    /// Handlers run before a key's information changes; setting Processed marks the operation
    /// handled, CallPostCallback asks for a follow-up notice.
    /// </summary>
    public delegate void CbRegPreSetInformationKeyEvent(CallbackRegistry Sender, object UserContext, KEY_SET_INFORMATION_CLASS KeySetInformationClass, CbRegInformation KeyInformation, ref bool Processed, ref bool CallPostCallback, ref bool StopFiltering);
    public delegate void CbRegPreSetValueKeyEvent(CallbackRegistry Sender, object UserContext, string ValueName, CbRegInformation ValueData, ref bool Processed, ref bool CallPostCallback, ref bool StopFiltering);
}
