/*
 * Six values; besides None and Hidden, each shares a name with a LoadState value other than Ready.
 */
using System.Runtime.CompilerServices;

namespace VeilBasic;

public enum Cover
{
    None,
    Hidden,
    Loading,
    Offline,
    RuntimeMissing,
    StartFailed,
}
