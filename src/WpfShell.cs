using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace OmniZip
{
    /// <summary>
    /// Joins the controls of the loose Shell.xaml window to the engines. The window has no
    /// code-behind, so every control is found by its name.
    /// </summary>
    public sealed class WpfShell
    {
        readonly Window window;
        readonly NativeEngine native = new NativeEngine();
        readonly PasswordBox password;
        readonly ComboBox encoding, policy, format;
        readonly CheckBox tidy;
        readonly TextBox volume;
        readonly ListView entries;
        readonly ProgressBar progress;
        readonly TextBlock status;
        string archive;
        Plan plan;
        ExtractionJournal journal;
        CancellationTokenSource cancel;

        public WpfShell(Window window)
        {
            this.window = window;
            // .NET carries no code page 949 of its own; old Korean ZIP names need the provider.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            password = Find<PasswordBox>("Password");
            encoding = Find<ComboBox>("EncodingBox");
            tidy = Find<CheckBox>("TidyBox");
            policy = Find<ComboBox>("PolicyBox");
            format = Find<ComboBox>("FormatBox");
            volume = Find<TextBox>("VolumeBox");
            entries = Find<ListView>("Entries");
            progress = Find<ProgressBar>("Progress");
            status = Find<TextBlock>("Status");
            Find<Button>("OpenButton").Click += (_, _) =>
            {
                var dialog = new OpenFileDialog();
                if (dialog.ShowDialog(window) == true) _ = Open(dialog.FileName);
            };
            Find<Button>("ExtractButton").Click += (_, _) => _ = Extract();
            Find<Button>("TestButton").Click += (_, _) => _ = Test();
            Find<Button>("UndoButton").Click += (_, _) => _ = Undo();
            Find<Button>("CancelButton").Click += (_, _) => cancel?.Cancel();
            // Names and the trimmed prefix are fixed when the plan is made, so a change of either
            // choice needs the archive read again.
            encoding.SelectionChanged += (_, _) => { if (archive != null) _ = Open(archive); };
            tidy.Click += (_, _) => { if (archive != null) _ = Open(archive); };
            window.Drop += (_, e) => { if (e.Data.GetData(DataFormats.FileDrop) is string[] sources) _ = Create(sources); };
        }

        T Find<T>(string name) where T : FrameworkElement
        {
            return (T)window.FindName(name);
        }

        /// <summary>
        /// Without the engine beside the app, ZIP archives are still served by
        /// System.IO.Compression; any other archive reaches NativeEngine and its missing-engine
        /// message.
        /// </summary>
        IArchiveEngine Fallback(string path)
        {
            return !File.Exists(native.Executable) && Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase) ? new ZipEngine() : null;
        }

        public async Task Open(string path)
        {
            // The old list goes first, so a failed open leaves nothing that Extract could take
            // for the new archive.
            archive = path;
            plan = null;
            entries.ItemsSource = null;
            // Control values are read here, on the UI thread, before the job leaves it.
            var chosen = encoding.SelectedIndex == 1 ? Encoding.GetEncoding(949) : null;
            bool trim = tidy.IsChecked == true;
            string secret = password.Password;
            Plan opened = null;
            await Run((token, _) =>
            {
                string parent = Path.GetDirectoryName(Path.GetFullPath(path));
                var zip = Fallback(path);
                opened = zip != null ? zip.Inspect(path, parent, chosen, trim) : native.Inspect(path, parent, chosen, trim, secret, token);
                return Path.GetFileName(path) + ": 항목 " + opened.Items.Count + "개";
            });
            if (opened == null) return;
            plan = opened;
            entries.ItemsSource = plan.Items.Select(item => new FileRow
            {
                Index = item.Index,
                Title = plan.Relative(item),
                Original = item.Name,
                Detail = item.Directory ? "" : item.Size.ToString("N0") + " 바이트",
                Glyph = item.Directory ? "📁" : "📄"
            }).ToList();
        }

        async Task Extract()
        {
            if (plan == null) { status.Text = "먼저 압축 파일을 열어 주세요."; return; }
            var current = plan;
            var selected = entries.SelectedItems.Count == 0 ? null : new HashSet<int>(entries.SelectedItems.Cast<FileRow>().Select(row => row.Index));
            var chosen = (ConflictPolicy)policy.SelectedIndex;
            string secret = password.Password;
            var zip = Fallback(current.Archive);
            // The journal is kept before the job runs, so the files written before a failure can
            // still be undone.
            var written = zip != null ? null : new ExtractionJournal();
            journal = written;
            await Run((token, report) =>
            {
                var result = zip != null ? zip.Extract(current, selected, token, report) : native.Extract(current, selected, secret, chosen, written, token, report);
                return "풀기 완료: " + result.Written + "개 저장, " + result.Skipped + "개 건너뜀";
            });
        }

        async Task Test()
        {
            if (plan == null) { status.Text = "먼저 압축 파일을 열어 주세요."; return; }
            var current = plan;
            string secret = password.Password;
            await Run((token, _) =>
            {
                native.Test(current, secret, token);
                return "검사 완료: 오류가 없습니다.";
            });
        }

        async Task Undo()
        {
            if (journal == null) { status.Text = "되돌릴 풀기 작업이 없습니다."; return; }
            var current = journal;
            await Run((token, _) =>
            {
                var result = current.Undo(token);
                return "되돌리기 완료: " + result.Restored + "개 복원, " + result.Changed + "개는 변경되어 남김";
            });
        }

        async Task Create(string[] sources)
        {
            string kind = format.SelectedIndex == 1 ? "7z" : "zip";
            // An empty box or 0 means one archive without volumes.
            int size = 0;
            if (volume.Text.Trim().Length > 0 && !int.TryParse(volume.Text.Trim(), out size)) { status.Text = "분할 크기는 MB 단위의 숫자로 입력해 주세요."; return; }
            string first = sources[0].TrimEnd(Path.DirectorySeparatorChar);
            var dialog = new SaveFileDialog
            {
                FileName = Path.GetFileName(first) + "." + kind,
                InitialDirectory = Path.GetDirectoryName(first),
                Filter = kind.ToUpperInvariant() + "|*." + kind
            };
            if (dialog.ShowDialog(window) != true) return;
            string target = dialog.FileName, secret = password.Password;
            await Run((token, report) =>
            {
                List<string> made;
                if (kind == "zip" && secret.Length == 0 && size <= 0 && Fallback(target) != null)
                {
                    ZipEngine.Create(sources, target, token, report);
                    made = new List<string> { target };
                }
                else made = native.Create(sources, target, kind, secret, size, token, report);
                return "압축 완료: " + string.Join(", ", made.Select(Path.GetFileName));
            });
        }

        /// <summary>
        /// Runs one job off the UI thread and shows the text it returns. The Progress is made
        /// here, on the UI thread, so its reports move the controls there. Expected failures and
        /// cancellation end in the status line instead of closing the window.
        /// </summary>
        async Task Run(Func<CancellationToken, IProgress<Update>, string> job)
        {
            cancel = new CancellationTokenSource();
            var token = cancel.Token;
            var report = new Progress<Update>(update =>
            {
                progress.Maximum = Math.Max(1, update.Total);
                progress.Value = update.Done;
                status.Text = update.Name;
            });
            progress.Value = 0;
            try { status.Text = await Task.Run(() => job(token, report)); }
            catch (OperationCanceledException) { status.Text = "작업을 취소했습니다."; }
            catch (IOException e) { status.Text = e.Message; }
            catch (UnauthorizedAccessException e) { status.Text = e.Message; }
        }
    }
}
