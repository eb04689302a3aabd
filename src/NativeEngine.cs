/*
 * Drives the 7z.exe command-line engine as a child process to list, test, extract and create
 * archives. Run is the single gateway: it quotes arguments, streams the engine's standard output
 * into a caller stream or a string, enforces a byte limit and turns exit codes into IOExceptions.
 * Inspect parses a listing into a Plan. Extract writes each entry to a temporary file, then moves
 * it into place while recording every write in the journal. Create stages copies of the sources,
 * archives them in a scratch folder and moves the finished parts next to the destination.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace OmniZip
{
 public sealed class NativeEngine
 {
  public readonly string Executable;
  /// <summary>
  /// Called with the engine's process id right after start, before any output is read.
  /// </summary>
  public Action<int> ProcessStarted;
  public NativeEngine() : this(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"engine","7z.exe")) {}
  public NativeEngine(string executable){ Executable=executable;}
  /// <summary>
  /// Wraps one argument for Windows command-line parsing: trailing backslashes are doubled so they
  /// do not escape the closing quote, e.g. C:\dir\ becomes "C:\dir\\", while inner backslashes stay
  /// literal.
  /// </summary>
  public static string Quote(string value){
   if(value.IndexOfAny(new[]{'"','\r','\n','\0'})>=0) throw new IOException("현재 엔진 연결은 큰따옴표와 줄바꿈이 포함된 암호 또는 경로를 지원하지 않습니다.");
   int end=value.Length;while(end>0&&value[end-1]=='\\')end--;
   return "\""+value+new string('\\',value.Length-end)+"\"";
  }
  /// <summary>
  /// Ignores the exceptions raised when the process has already exited or cannot be terminated, so
  /// cancellation and cleanup paths never throw from here.
  /// </summary>
  static void Kill(Process process){
   try{ if(!process.HasExited) process.Kill(); }catch(InvalidOperationException){}catch(System.ComponentModel.Win32Exception){}
  }
  /// <summary>
  /// Output goes to destination when given and the method returns null; with a null destination it
  /// is buffered in memory and returned as UTF-8 text. Output longer than limit bytes aborts the
  /// run.
  /// </summary>
  public string Run(List<string> args,string password,CancellationToken token,Stream destination,long limit,Action<long> progress,string workingDirectory){
   token.ThrowIfCancellationRequested();
   if(!File.Exists(Executable))throw new IOException("압축 엔진이 없습니다. engine 폴더를 앱과 함께 배치해 주세요.");
   var full=new List<string>{"-sccUTF-8","-y","-bd","-mmt=2"};
   // Without a user password, a random throwaway password is passed for every command except "a",
   // so an encrypted archive fails instead of running with no password.
   if(!string.IsNullOrEmpty(password))full.Add("-p"+password);else if(!args.Contains("a"))full.Add("-pOmniZip-no-password-"+Guid.NewGuid().ToString("N"));
   full.AddRange(args);
   using(var p=new Process())
   {
    p.StartInfo=new ProcessStartInfo{FileName=Executable,Arguments=string.Join(" ",full.Select(Quote)),
     UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,
     RedirectStandardInput=true,StandardErrorEncoding=Encoding.UTF8,
     WorkingDirectory=workingDirectory??Path.GetDirectoryName(Executable)};
    // Standard input is closed at once so the engine can never wait on console input.
    p.Start();p.StandardInput.Close();
    // Cancellation kills the process, which ends the blocking read loop below.
    using(token.Register(()=>Kill(p)))
     {
      // Standard error is drained concurrently so a full error pipe cannot stall the process while
      // standard output is being read.
      var errorTask=p.StandardError.ReadToEndAsync();
      try{
       if(ProcessStarted!=null)ProcessStarted(p.Id);
       using(var temporary=destination==null?new MemoryStream():null)
        {
         var output=destination??temporary;var buffer=new byte[131072];long used=0;
         var timer=Stopwatch.StartNew();int chunk;
         while((chunk=p.StandardOutput.BaseStream.Read(buffer,0,buffer.Length))>0)
          {
           token.ThrowIfCancellationRequested();used=checked(used+chunk);
           if(used>limit)throw new IOException("압축 데이터가 허용된 크기를 초과했습니다.");
           output.Write(buffer,0,chunk);
           // Progress is throttled to about one report per 100 ms; the final total is reported
           // after a successful exit.
           if(progress!=null&&timer.ElapsedMilliseconds>100){progress(used);timer.Restart();}
          }
         p.WaitForExit();
         string error=errorTask.GetAwaiter().GetResult();
         token.ThrowIfCancellationRequested();
         if(p.ExitCode!=0)
          {
           // A failure whose error text mentions a password or encryption is reported as a
           // password problem; any other nonzero exit gets the generic engine error.
           if(error.IndexOf("password",StringComparison.OrdinalIgnoreCase)>=0|| error.IndexOf("encrypted",StringComparison.OrdinalIgnoreCase)>=0)throw new IOException("암호가 필요하거나 올바르지 않습니다. 설정에서 암호를 입력해 주세요.");
           throw new IOException("압축 엔진 오류 ("+p.ExitCode+"). 파일 손상, 지원하지 않는 형식 또는 누락된 분할 파일을 확인해 주세요.");
          }
         if(progress!=null)progress(used);
         return temporary==null?null:Encoding.UTF8.GetString(temporary.ToArray());
        }
      }catch{Kill(p);p.WaitForExit();if(token.IsCancellationRequested)throw new OperationCanceledException(token);throw;}
     }
   }
  }
  public Plan Inspect(string path,string parent,Encoding encoding,bool tidy,string password,CancellationToken token)
  {
   path=Path.GetFullPath(path);
   // The technical listing prints each entry as "Key = Value" lines with blocks separated by blank
   // lines; the parser below depends on that layout.
   var args=new List<string>{"l","-slt","-ba","-snh","-snl"};
   // The code page override is sent only for .zip files, where entry names may be stored in a
   // legacy encoding.
   if(encoding!=null&&Path.GetExtension(path).Equals(".zip",StringComparison.OrdinalIgnoreCase))args.Add("-mcp="+encoding.CodePage);
   args.Add("--");args.Add(path);
   var text=Run(args,password,token,null,64L*1024*1024,null,null);
   var blocks=new List<Dictionary<string,string>>();
   var block=new Dictionary<string,string>();
   foreach(var raw in text.Replace("\r\n","\n").Split('\n'))
    {
     // A blank line closes the current block; repeated blank lines add nothing because empty
     // blocks are dropped.
     if(raw.Length==0){if(block.Count>0)blocks.Add(block);block=new Dictionary<string,string>();continue;}
     int sep=raw.IndexOf(" = ",StringComparison.Ordinal);
     // A line without the separator, such as a name containing a line break, makes the whole
     // listing unparseable and is rejected.
     if(sep<0)throw new IOException("안전하게 해석할 수 없는 파일명이 포함되어 있습니다.");
     string key=raw.Substring(0,sep);if(block.ContainsKey(key))throw new IOException("중복된 압축 항목 정보입니다.");
     block.Add(key,raw.Substring(sep+3));
    }
   if(block.Count>0)blocks.Add(block);
   var items=new List<Item>();
   foreach(var b in blocks)
    {
     token.ThrowIfCancellationRequested();
     if(!b.TryGetValue("Path",out string name)||!b.TryGetValue("Size",out string sizeText))
      throw new IOException("압축 목록을 읽지 못했습니다.");
     if(!long.TryParse(sizeText,out long size)||size<0)throw new IOException("잘못된 압축 파일 크기입니다.");
     name=name.Replace('\\','/');
     bool directory=b.ContainsKey("Folder")&&b["Folder"]=="+"||b.TryGetValue("Attributes",out string at)&&at.StartsWith("D",StringComparison.Ordinal);
     // Any property whose key mentions Link, or an Alternate Stream property, with a value other
     // than empty or "-", rejects the whole archive.
     if(b.Any(x=>(x.Key.IndexOf("Link",StringComparison.OrdinalIgnoreCase)>=0||x.Key=="Alternate Stream")&&x.Value!=""&&x.Value!="-"))
      throw new IOException("연결 파일이나 대체 데이터 스트림은 지원하지 않습니다.");
     if(b.TryGetValue("Attributes",out at))
      {
       if(at.IndexOf("lrwx",StringComparison.Ordinal)>=0||at.IndexOf("Reparse",StringComparison.OrdinalIgnoreCase)>=0)throw new IOException("연결 파일은 지원하지 않습니다.");
      }
     // Directory names get a trailing slash before validation so they are handled as folders.
     if(directory&&!name.EndsWith("/"))name+="/";
     ZipEngine.ValidateName(name);
     long packed=0;
     // Packed size is optional; a missing or unparsable value leaves it 0.
     if(b.TryGetValue("Packed Size",out string packedText))long.TryParse(packedText,out packed);
     uint? crc=null;
     if(b.TryGetValue("CRC",out string crcText)&&uint.TryParse(crcText,NumberStyles.HexNumber,CultureInfo.InvariantCulture,out uint crcValue))crc=crcValue;
     // Empty files get a CRC of 0 even when the listing shows none.
     if(size==0)crc=0;
     items.Add(new Item{Index=items.Count,Name=name,Size=size,Packed=packed,Directory=directory,Crc=crc});
    }
   return ZipEngine.MakePlan(path,parent,encoding,tidy,items);
  }
  /// <summary>
  /// Output is captured only to surface errors, capped at 8 MB.
  /// </summary>
  public void Test(Plan plan,string password,CancellationToken token){Run(new List<string>{"t","--",plan.Archive},password,token,null,8L*1024*1024,null,null);}
  /// <summary>
  /// selected holds item indexes, null meaning all. Files are extracted either from a single bulk
  /// pass (PrepareBulk) or one entry per engine run.
  /// </summary>
  public ExtractionResult Extract(Plan plan,HashSet<int> selected,string password,ConflictPolicy policy,ExtractionJournal journal,CancellationToken token,IProgress<Update> progress)
  {
   var result=new ExtractionResult();
   var items=plan.Items.Where(i=>selected==null||selected.Contains(i.Index)).ToList();
   long total=items.Sum(i=>i.Size),done=0;
   string root=Path.GetPathRoot(plan.Destination);
   // The free-space check is skipped for UNC paths, which have no drive letter for DriveInfo.
   if(!root.StartsWith(@"\\")&&new DriveInfo(root).AvailableFreeSpace<total)throw new IOException("대상 드라이브의 여유 공간이 부족합니다.");
   // The archive stays open with read-only sharing for the whole extraction, and its length and
   // write time must still match the values captured in the plan.
   using(var archiveHandle=new FileStream(plan.Archive,FileMode.Open,FileAccess.Read,FileShare.Read))
    {
     if(archiveHandle.Length!=plan.ArchiveLength||File.GetLastWriteTimeUtc(plan.Archive)!=plan.ArchiveTime)throw new IOException("원본이 변경되었습니다. 다시 열어 주세요.");
     // Holds every planned target path so a renamed file cannot take a name another entry of this
     // batch will use.
     var reserved=new HashSet<string>(items.Select(i=>ZipEngine.SafePath(plan.Destination,plan.Relative(i)).TrimEnd('\\')),StringComparer.OrdinalIgnoreCase);
     using(BulkWorkspace bulkFiles=PrepareBulk(plan,items,password,policy,journal,token,progress))
      foreach(var item in items)
      {
       token.ThrowIfCancellationRequested();
       string target=ZipEngine.SafePath(plan.Destination,plan.Relative(item));
       if(item.Directory){journal.EnsureDirectory(target.TrimEnd('\\'));continue;}
       bool exists=File.Exists(target)||Directory.Exists(target);
       if(exists&&policy==ConflictPolicy.Skip){result.Skipped++;done+=item.Size;continue;}
       if(exists&&policy==ConflictPolicy.Rename)
        {
         string directory=Path.GetDirectoryName(target),name=Path.GetFileNameWithoutExtension(target),extension=Path.GetExtension(target);
         int n=2;
         // Counts up from 2: if a.txt exists, tries "a (2).txt", then "a (3).txt", until the name
         // is free on disk and unreserved.
         do target=Path.Combine(directory,name+" ("+(n++)+")"+extension);
         while(File.Exists(target)||Directory.Exists(target)||reserved.Contains(target));
         reserved.Add(target);
        }
       if(Directory.Exists(target))throw new IOException("파일 위치에 폴더가 있습니다: "+item.Name);
       journal.EnsureDirectory(Path.GetDirectoryName(target));
       // Each entry is first written to a uniquely named temporary file beside its target; the
       // finally block deletes it if it was never moved.
       string temporary=target+".omnizip-"+Guid.NewGuid().ToString("N")+".tmp";
       try
       {
        if(bulkFiles!=null)File.Move(bulkFiles.Files[item.Index],temporary);
        else
         {
          using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))
          {
           var args=new List<string>{"x","-so","-spd"};
           if(plan.Encoding!=null&&Path.GetExtension(plan.Archive).Equals(".zip",StringComparison.OrdinalIgnoreCase))args.Add("-mcp="+plan.Encoding.CodePage);
           args.Add("--");
           args.Add(plan.Archive);
           args.Add(item.Name.Replace('/','\\'));
           // Passing item.Size as the limit rejects longer output; the length check below catches
           // shorter output.
           Run(args,password,token,output,item.Size,b=>{if(progress!=null)progress.Report(new Update{Done=done+b,Total=total,Name=item.Name});},null);
           if(output.Length!=item.Size)throw new IOException("추출한 크기가 압축 목록과 일치하지 않습니다.");
          }
         }
        token.ThrowIfCancellationRequested();
        ZipEngine.RejectLinks(target);
        string hash=ExtractionJournal.Hash(temporary,token),previous=null;
         token.ThrowIfCancellationRequested();if(File.Exists(target)&&policy==ConflictPolicy.Replace)
         {
          // Replaced files are kept as backups in one undo folder per journal, created on the
          // first replacement.
          if(journal.BackupRoot==null)journal.BackupRoot=Path.Combine(plan.Destination,".omnizip-undo-"+Guid.NewGuid().ToString("N"));
          Directory.CreateDirectory(journal.BackupRoot);
          ZipEngine.RejectLinks(journal.BackupRoot);
          previous=Path.Combine(journal.BackupRoot,Guid.NewGuid().ToString("N")+".bak");
          // File.Replace swaps the new file in and moves the old target into the backup path.
          File.Replace(temporary,target,previous);
         }
        else File.Move(temporary,target);
        journal.Records.Add(new WriteRecord{Path=target,Backup=previous,Hash=hash});
        // The journal is persisted after every file, so the records cover everything written so
        // far if a later entry fails.
        journal.PersistBackups();
        done+=item.Size;result.Written++;
        // In bulk mode the engine pass already reported 0–800 of 1000; this phase fills 800–1000,
        // e.g. half the bytes done gives 900.
        if(bulkFiles!=null&&progress!=null)progress.Report(new Update{Done=800+(long)(200d*done/Math.Max(1L,total)),Total=1000,Name="파일 반영 · "+item.Name});
       }
       finally{if(File.Exists(temporary))File.Delete(temporary);}
      }
    }
   if(progress!=null)progress.Report(new Update{Done=total,Total=total,Name="완료"});
   return result;
  }
  private BulkWorkspace PrepareBulk(Plan plan,List<Item> selected,string password,ConflictPolicy policy,ExtractionJournal journal,CancellationToken token,IProgress<Update> progress)
  {
   // Bulk mode is used only for .7z archives with at least 16 selected files and a CRC for every
   // file; otherwise null selects per-entry extraction.
   if(!Path.GetExtension(plan.Archive).Equals(".7z",StringComparison.OrdinalIgnoreCase)||selected.Count(i=>!i.Directory)<16||plan.Items.Any(i=>!i.Directory&&!i.Crc.HasValue))return null;
   var all=plan.Items.Where(i=>!i.Directory).ToList();
   // Under the Skip policy, files whose target already exists are left out, so the stream does not
   // keep their data.
   var selectedIndexes=new HashSet<int>(selected.Where(i=>!i.Directory&&(policy!=ConflictPolicy.Skip||(!File.Exists(ZipEngine.SafePath(plan.Destination,plan.Relative(i)))&&!Directory.Exists(ZipEngine.SafePath(plan.Destination,plan.Relative(i)))))).Select(i=>i.Index));
   if(selectedIndexes.Count==0)return null;
   string parent=Path.GetDirectoryName(plan.Destination);journal.EnsureDirectory(parent);
   // The scratch folder sits beside the destination folder, likely on the same volume for the
   // later File.Move calls.
   var files=new BulkWorkspace(Path.Combine(parent,".omnizip-stream-"+Guid.NewGuid().ToString("N")));
   try
   {
    // EntryStream receives the engine's full output for every file in listing order, together with
    // the selected indexes and the workspace whose Files map Extract reads.
    using(var source=new EntryStream(all,selectedIndexes,files,token))
     {
      long total=all.Sum(i=>i.Size);
      var args=new List<string>{"x","-so","--",plan.Archive};
      // The limit is the listed size of all files, so a stream longer than the listing fails.
      Run(args,password,token,source,total,b=>{if(progress!=null)progress.Report(new Update{Done=(long)(800d*b/Math.Max(1L,total)),Total=1000,Name="압축 데이터 검사 및 추출"});},null);
      source.Complete();
     }
    return files;
   }
   catch{files.Dispose();throw;}
  }
  public List<string> Create(string[] sources,string destination,string format,string password,int volumeMb,CancellationToken token,IProgress<Update> progress)
  {
   if(format!="zip"&&format!="7z")throw new IOException("지원하지 않는 생성 형식입니다.");
   // ZIP은 문자열 암호를 ANSI로 변환하므로 한글 암호가 부정확하게 저장될 수 있다.
   if(format=="zip"&&!string.IsNullOrEmpty(password)&&password.Any(c=>c>127))throw new IOException("ZIP 암호는 영문·숫자·기호를 사용해 주세요. 한글 암호는 7Z 형식에서 지원합니다.");
   // Everything happens inside a scratch folder in the destination's folder, so a failed run
   // leaves no partial archive under the final name.
   string parent=Path.GetDirectoryName(Path.GetFullPath(destination));ZipEngine.RejectLinks(parent);
   string staging=Path.Combine(parent,".omnizip-create-"+Guid.NewGuid().ToString("N")),input=Path.Combine(staging,"input"),output=Path.Combine(staging,"output");
   var final=new List<string>();
   Directory.CreateDirectory(input);Directory.CreateDirectory(output);
   try
    {
     foreach(var source in sources)
      {
       string name=Path.GetFileName(source.TrimEnd('\\'));ZipEngine.ValidateName(name);
       // Rejects sources that contain the scratch folder, which would otherwise be copied into
       // itself.
       if(Directory.Exists(source)&&(staging+"\\").StartsWith(Path.GetFullPath(source).TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase))
        throw new IOException("압축할 폴더 바깥에 결과를 저장해 주세요.");
       CopySource(source,Path.Combine(input,name),token);
      }
     string archive=Path.Combine(output,Path.GetFileName(destination));
     var args=new List<string>{"a","-t"+format,"-mx=5"};
     if(format=="7z")args.AddRange(new[]{"-md=32m","-ms=64m"});
     if(!string.IsNullOrEmpty(password))args.Add(format=="7z"?"-mhe=on":"-mem=AES256");
     if(volumeMb>0)args.Add("-v"+volumeMb+"m");
     // The engine runs with the input folder as working directory and adds ".", so the archive
     // holds the copied sources by their own names.
     args.Add("--");args.Add(archive);args.Add(".");
     RunCreate(args,password,token,input);
     var parts=Directory.GetFiles(output).OrderBy(x=>x,StringComparer.OrdinalIgnoreCase).ToArray();
     // All parts, such as the volumes from -v, are checked for collisions before any is moved, so
     // nothing is overwritten and no partial set is moved.
     foreach(var produced in parts){string file=Path.Combine(parent,Path.GetFileName(produced));if(File.Exists(file)||Directory.Exists(file))throw new IOException("기존 결과 파일이 있습니다: "+Path.GetFileName(file));}
     foreach(var produced in parts)
      {
       token.ThrowIfCancellationRequested();
       string file=Path.Combine(parent,Path.GetFileName(produced));File.Move(produced,file);final.Add(file);
      }
     if(progress!=null)progress.Report(new Update{Done=1,Total=1,Name="압축 완료"});
     return final;
    }
   catch{foreach(var f in final)File.Delete(f);throw;}
   finally{if(Directory.Exists(staging))Directory.Delete(staging,true);}
  }
  private void RunCreate(List<string> args,string password,CancellationToken token,string cwd){Run(args,password,token,null,8L*1024*1024,null,cwd);}
  /// <summary>
  /// Copies a file or folder tree recursively, rejecting links at every level. CreateNew and the
  /// existence check make two sources with the same name fail instead of merging.
  /// </summary>
  static void CopySource(string source,string target,CancellationToken token)
  {
   token.ThrowIfCancellationRequested();ZipEngine.RejectLinks(source);
   if(Directory.Exists(source))
    {
     if(Directory.Exists(target)||File.Exists(target))throw new IOException("동일한 원본 이름이 있습니다.");
     Directory.CreateDirectory(target);
     foreach(var child in Directory.EnumerateFileSystemEntries(source))CopySource(child,Path.Combine(target,Path.GetFileName(child)),token);
    }
   else using(var input=File.OpenRead(source))using(var output=new FileStream(target,FileMode.CreateNew))
    {
     var buffer=new byte[131072];int chunk;
     while((chunk=input.Read(buffer,0,buffer.Length))>0){token.ThrowIfCancellationRequested();output.Write(buffer,0,chunk);}
    }
  }
 }
 internal sealed class BulkWorkspace : IDisposable
 {
  public readonly string Root;
  /// <summary>
  /// Maps an item Index to the path of its extracted file in the workspace; Extract moves these
  /// files out, so Dispose deletes only those left over.
  /// </summary>
  public readonly Dictionary<int,string> Files=new Dictionary<int,string>();
  public BulkWorkspace(string root){Root=Path.GetFullPath(root);ZipEngine.RejectLinks(Root);Directory.CreateDirectory(Root);}
  /// <summary>
  /// Deletes only top-level files, then the folder itself; the non-recursive Directory.Delete
  /// throws if anything else remains.
  /// </summary>
  public void Dispose()
  {
   ZipEngine.RejectLinks(Root);
   if(!Directory.Exists(Root))return;
   foreach(var file in Directory.GetFiles(Root))
    {
     ZipEngine.RejectLinks(file);File.Delete(file);
    }
   Directory.Delete(Root);
  }
 }
}
