/*
 * Defines an archive backend contract: Inspect turns a path into a Plan, which Extract then takes
 * along with a selection set, cancellation token and progress reporter.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace OmniZip
{
    public enum ConflictPolicy { Skip, Rename, Replace }

    public interface IArchiveEngine
    {
        Plan Inspect(string path, string parent, Encoding encoding, bool tidy);
        ExtractionResult Extract(
          Plan plan,
          HashSet<int> selected,
          CancellationToken token,
          IProgress<Update> progress);
    }
}
