using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using System.IO.Compression;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace OmniZip
{
    /// <summary>
    /// How Extract treats an entry whose target file already exists: leave it, write under a new
    /// name, or overwrite it.
    /// </summary>
    public enum ConflictPolicy { Skip, Rename, Replace }

    public interface IArchiveEngine
    {
        /// <summary>
        /// Builds the extraction plan from the archive at path, reading entry names with the given
        /// encoding.
        /// </summary>
        Plan Inspect(string path, string parent, Encoding encoding, bool tidy);
        ExtractionResult Extract(
          Plan plan,
          HashSet<int> selected,
          CancellationToken token,
          IProgress<Update> progress);
    }
}
