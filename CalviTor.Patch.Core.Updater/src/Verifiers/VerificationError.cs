/*
 * Defines a verification failure as a list of entries, plus an entry state enum with Missing and
 * Corrupted besides None.
 */
using System.Collections.Generic;
using CalviTor.Patch.Core.IO.Paths;

namespace CalviTor.Patch.Core.Updater.Verifiers
{
    public struct VerificationError
    {
        public List<VerificationEntry> Entries;
    }

    public enum VerificationEntryState
    {
        None = 0,
        Missing,
        Corrupted,
    }
}
