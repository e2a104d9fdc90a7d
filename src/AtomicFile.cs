/*
 * Writes output files so that each destination holds either its old content or the complete new
 * content. Bytes go to a hidden, uniquely named sibling opened with write-through, are flushed to
 * disk, then moved in with File.Replace or File.Move. Write handles one file, and
 * RenameWithContent moves content to a new path and deletes the source. WriteBatch stages every
 * file before swapping any, rolling back swapped destinations from backups on failure. All three
 * wait up to 30 seconds for one named mutex, and the retry helpers repeat restores and deletes for
 * up to 8 seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace WelsaTec.Scan
{
    internal static class AtomicFile
    {
        /// <summary>
        /// The "Local\" prefix scopes the mutex to the current logon session, and every operation
        /// here locks this one name.
        /// </summary>
        private const string GlobalOutputMutex = @"Local\LantaRen-All-Output-Transactions";
        /// <summary>
        /// One destination path with the complete bytes to write there; null bytes produce an empty
        /// file.
        /// </summary>
        internal sealed class BatchItem
        {
            public string Destination;
            public byte[] Bytes;
            public BatchItem(string destination,byte[] bytes){Destination=destination;Bytes=bytes;}
        }

        /// <summary>
        /// Passes the writer a stream on the temporary file; if the callback throws, the
        /// destination is untouched and finally deletes the temporary file.
        /// </summary>
        public static void Write(string destination, Action<Stream> writer)
        {
            string full=Path.GetFullPath(destination);string folder=Path.GetDirectoryName(full);
            if(string.IsNullOrEmpty(folder))throw new ArgumentException("Output directory is missing.");
            Directory.CreateDirectory(folder);
            // The Guid suffix makes the name unique, so FileMode.CreateNew does not collide with
            // another writer's temporary file.
            string temporary=Path.Combine(folder,"."+Path.GetFileName(full)+"."+Guid.NewGuid().ToString("N")+".tmp");
            using(var mutex=new Mutex(false,MutexName(full))){
                bool owned=false;
                try{
                    try{owned=mutex.WaitOne(TimeSpan.FromSeconds(30));}
                    catch(AbandonedMutexException){owned=true;}
                    if(!owned)throw new IOException("The output is busy in another WelsaTec Scan process. Retry after the current save finishes: "+full);
                    CleanupReplacementFiles(full);
                    using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,FileOptions.WriteThrough)){
                        writer(stream);stream.Flush(true);
                    }
                    // A null backup name swaps without keeping the old content; Move handles the
                    // case with no existing destination.
                    if(File.Exists(full))File.Replace(temporary,full,null,true);else File.Move(temporary,full);
                    CleanupReplacementFiles(full);
                }
                finally{
                    // After a successful swap the temporary name is gone, so this removes it only
                    // when something failed.
                    if(File.Exists(temporary))try{File.Delete(temporary);}catch{}
                    if(owned)mutex.ReleaseMutex();
                }
            }
        }

        public static void RenameWithContent(string source,string destination,byte[] bytes){
            string src=Path.GetFullPath(source),dst=Path.GetFullPath(destination);
            // Source and destination resolving to the same path, ignoring case, reduce to a plain
            // Write of the new bytes.
            if(string.Equals(src,dst,StringComparison.OrdinalIgnoreCase)){Write(dst,stream=>{byte[] content=bytes??new byte[0];stream.Write(content,0,content.Length);});return;}
            if(!File.Exists(src))throw new FileNotFoundException("The source profile no longer exists.",src);
            string folder=Path.GetDirectoryName(dst);
            Directory.CreateDirectory(folder);
            string suffix=Guid.NewGuid().ToString("N");
            string temporary=Path.Combine(folder,"."+Path.GetFileName(dst)+"."+suffix+".renametmp");
            string backup=null;
            using(var mutex=new Mutex(false,GlobalOutputMutex)){
                bool owned=false,completed=false;
                try{
                    try{owned=mutex.WaitOne(TimeSpan.FromSeconds(30));}
                    catch(AbandonedMutexException){owned=true;}
                    if(!owned)throw new IOException("SCAN-E062 The profile paths are busy in another WelsaTec Scan process.");
                    // The source stays open, sharing only deletion, until the File.Delete below
                    // removes it.
                    using(var sourceStream=new FileStream(src,FileMode.Open,FileAccess.Read,FileShare.Delete)){
                        using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){
                            byte[] content=bytes??new byte[0];stream.Write(content,0,content.Length);stream.Flush(true);
                        }
                        // The existing destination is kept under a ".renamebak" name so that a
                        // failed source delete can put it back.
                        if(File.Exists(dst)){backup=dst+"."+suffix+".renamebak";File.Replace(temporary,dst,backup,true);}
                        else File.Move(temporary,dst);
                        // Set before deleting the source so that, on success, finally removes the
                        // backup. The catch resets it first so finally leaves the backup alone after
                        // a rollback, even one that fails.
                        completed=true;
                        try{File.Delete(src);}
                        catch{
                            completed=false;
                            // Rollback either restores the previous destination or, when none
                            // existed, deletes the new one, then rethrows the original delete
                            // error.
                            if(backup!=null)RestoreWithRetry(backup,dst,TimeSpan.FromSeconds(8));
                            else DeleteWithRetry(dst,TimeSpan.FromSeconds(8));
                            throw;
                        }
                    }
                    if(backup!=null)DeleteWithRetry(backup,TimeSpan.FromSeconds(8));
                }finally{TryDelete(temporary);if(completed)TryDelete(backup);if(owned)mutex.ReleaseMutex();}
            }
        }

        public static void WriteBatch(IList<BatchItem> items,CancellationToken token)
        {
            if(items==null||items.Count==0)return;
            var destinations=items.Select(x=>Path.GetFullPath(x.Destination)).ToList();
            // Duplicates are rejected before anything is written, because two items for one path
            // would share one stage and backup name.
            if(destinations.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=destinations.Count)throw new ArgumentException("SCAN-E061 Duplicate batch destination.");
            string transaction=Guid.NewGuid().ToString("N");
            var temporary=new List<string>();
            var backups=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
            var replaced=new List<string>();
            bool committed=false,rollbackRequired=false;
            using(var mutex=new Mutex(false,BatchMutexName(destinations))){
                bool owned=false;
                try{
                    try{owned=mutex.WaitOne(TimeSpan.FromSeconds(30));}
                    catch(AbandonedMutexException){owned=true;}
                    if(!owned)throw new IOException("SCAN-E062 The batch destinations are busy in another WelsaTec Scan process.");
                    try{
                        for(int i=0;i<items.Count;i++){
                            // Cancelling during staging touches no destination, so every output
                            // keeps its old content.
                            token.ThrowIfCancellationRequested();string full=destinations[i];
                            string folder=Path.GetDirectoryName(full);
                            Directory.CreateDirectory(folder);
                            string stage=Path.Combine(folder,"."+Path.GetFileName(full)+"."+transaction+".batchtmp");
                            using(var stream=new FileStream(stage,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,FileOptions.WriteThrough)){
                                byte[] bytes=items[i].Bytes??new byte[0];stream.Write(bytes,0,bytes.Length);stream.Flush(true);
                            }
                            // temporary[i] stays aligned with destinations[i], because staging
                            // runs in item order and any failure skips the swap loop.
                            temporary.Add(stage);
                        }
                        token.ThrowIfCancellationRequested();
                        for(int i=0;i<items.Count;i++){
                            token.ThrowIfCancellationRequested();string dst=destinations[i];
                            if(File.Exists(dst)){
                                string backupPath=dst+"."+transaction+".batchbak";
                                File.Replace(temporary[i],dst,backupPath,true);
                                backups[dst]=backupPath;
                            }else File.Move(temporary[i],dst);
                            // Only destinations actually swapped are recorded, so rollback undoes
                            // just those, newest first.
                            replaced.Add(dst);
                        }
                        // Past this point a failure, such as deleting a backup, is rethrown
                        // without rollback.
                        committed=true;
                        foreach(string backup in backups.Values)DeleteWithRetry(backup,TimeSpan.FromSeconds(8));
                    }catch{
                        if(committed)throw;
                        Exception rollbackFailure=null;
                        foreach(string dst in replaced.AsEnumerable().Reverse()){
                            try{
                                string backup;
                                if(backups.TryGetValue(dst,out backup)){
                                    if(!File.Exists(backup))throw new IOException("The recovery backup is missing: "+backup);
                                    RestoreWithRetry(backup,dst,TimeSpan.FromSeconds(8));
                                }else DeleteWithRetry(dst,TimeSpan.FromSeconds(8));
                            }catch(Exception rollback){if(rollbackFailure==null)rollbackFailure=rollback;}
                        }
                        if(rollbackFailure!=null)
                            throw new IOException("SCAN-E063 Batch rollback could not restore every original output. Recovery backups were preserved. "+rollbackFailure.Message,rollbackFailure);
                        rollbackRequired=true;
                        throw;
                    }finally{
                        foreach(string stage in temporary)TryDelete(stage);
                        foreach(var entry in backups){
                            // Backups are deleted only after a commit or a complete rollback, and
                            // only where the destination file exists.
                            if(committed||rollbackRequired)
                                if(File.Exists(entry.Key))TryDelete(entry.Value);
                        }
                    }
                }finally{if(owned)mutex.ReleaseMutex();}
            }
        }

        /// <summary>
        /// Returns quietly once the backup is gone, so a retry after a partly finished attempt
        /// ends. An existing destination is swapped out under a throwaway name that is then
        /// deleted.
        /// </summary>
        private static void RestoreWithRetry(string backup,string destination,TimeSpan timeout){
            Retry(()=>{
                if(!File.Exists(backup))return;
                if(File.Exists(destination)){
                    string rolled=destination+"."+Guid.NewGuid().ToString("N")+".batchtmp";
                    try{File.Replace(backup,destination,rolled,true);}finally{TryDelete(rolled);}
                }else File.Move(backup,destination);
            },timeout);
        }
        private static void DeleteWithRetry(string path,TimeSpan timeout){
            Retry(()=>{if(File.Exists(path))File.Delete(path);},timeout);
        }
        /// <summary>
        /// Retries only IOException and UnauthorizedAccessException, waiting 20, 40, 80, 160, then
        /// 250 ms between attempts, and rethrows once elapsed time reaches the timeout; other
        /// exceptions propagate at once.
        /// </summary>
        private static void Retry(Action action,TimeSpan timeout)
        {
            Stopwatch started=Stopwatch.StartNew();
            int delay=20;
            while(true)
            {
                try{action();return;}
                catch(IOException){if(started.Elapsed>=timeout)throw;}
                catch(UnauthorizedAccessException){if(started.Elapsed>=timeout)throw;}
                Thread.Sleep(delay);
                delay=Math.Min(250,delay*2);
            }
        }
        /// <summary>
        /// Ignores null or empty paths and any deletion error.
        /// </summary>
        private static void TryDelete(string path){if(!string.IsNullOrEmpty(path)&&File.Exists(path))try{File.Delete(path);}catch{}}

        private static string BatchMutexName(IEnumerable<string> paths)
        {
            // Every batch gets the shared name whatever its paths, so batches also serialize with
            // single writes and renames.
            return GlobalOutputMutex;
        }

        private static string MutexName(string path)
        {
            return GlobalOutputMutex;
        }

        private static void CleanupReplacementFiles(string full)
        {
            // File.Replace can leave a temporary sibling behind if interrupted.
            // Remove only this file's own leftovers; this is safe inside the mutex.
            string folder=Path.GetDirectoryName(full), name=Path.GetFileName(full);
            // Runs both before staging and after the swap; deletion errors are ignored so that a
            // locked leftover never fails the write.
            foreach(string stale in Directory.GetFiles(folder,name+"~RF*.TMP")){
                try{File.Delete(stale);}catch{}
            }
        }
    }
}
