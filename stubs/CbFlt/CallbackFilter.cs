// Stand-in: the managed face of the file-system filter driver (a device), which can't be had here.
// It only gives the delegates in CbFltStructs.cs their Sender type; the files call no member of it.
namespace CbFlt
{
    public class CallbackFilter
    {
    }
}
