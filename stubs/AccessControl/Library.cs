// Stand-in for the access-control system's COM library: its interfaces only, with the members
// that Operators and Member call. The real objects are created by CLSID, which Mono cannot do,
// so nothing here implements them; the callers' own catch blocks handle the failed creation.
using System;

namespace OpenOptions.dnaFusion.Library
{
    public interface DNAAuditTrails
    {
        IDNAOperator GetDNAOperator(string userName);

        IDNAOperatorProfiles GetDNAOperatorProfiles(string filter);

        IDNAOperators GetDNAOperators();
    }

    public interface IDNAOperators
    {
        int Count { get; }

        IDNAOperator this[int index] { get; }
    }

    public interface IDNAOperatorProfiles
    {
        int Count { get; }

        IDNAOperatorProfile this[int index] { get; }
    }

    public interface IDNAOperatorProfile
    {
        string ProfileName { get; }

        string ADPath { get; }
    }

    public interface IDNAOperator
    {
        string UserName { get; set; }

        int OperatorEnabled { get; set; }

        string ProfileName { get; set; }

        string Email { get; set; }

        string OperatorPassword { get; set; }

        void Add();

        void Modify();

        void Remove();
    }

    public interface DNAOperator : IDNAOperator
    {
        DateTime Creation { get; set; }
    }
}
