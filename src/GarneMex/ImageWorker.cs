/*
 * Runs two background queues of image file names. One waits for a quiet spell with no new names
 * and then calls each name's callback; the other sends names to the web service in small batches
 * and saves the returned base64 images as contact photos through StoreImages and
 * MainHandler.SaveContactPhoto. Each queue keeps at most maxCache names and drops its oldest entry
 * when that is exceeded. A worker thread is started on the first enqueue, runs until its queue is
 * empty, then clears its field so the next enqueue starts a new one. Each queue's collections are
 * guarded by locking its waiting list.
 */
using System;
using System.Collections.Generic;
using System.Json;
using System.Linq;

namespace GarneMex
{
    public class ImageWorker
    {
        /// <summary>
        /// Batch limit for downloads. The loop checks it after adding a name, so a batch holds up
        /// to maxDlCount + 1 names: with 2, the names at i = 0, 1 and 2 are sent and the loop
        /// breaks.
        /// </summary>
        private int maxDlCount = 2;
        /// <summary>
        /// Milliseconds the cache worker sleeps before each pass; callbacks only run after a full
        /// pause in which no new name arrived.
        /// </summary>
        private int minCacheWait = 750;
        /// <summary>
        /// Set by QueueImageCache whenever a new name is added. The cache worker clears it before
        /// sleeping and skips or abandons a pass once it is set, so a burst of requests keeps
        /// delaying the callbacks until the queue settles.
        /// </summary>
        private bool imageCacheChange = false;
        /// <summary>
        /// Caps both waiting lists: adding a 31st distinct name evicts the first one.
        /// </summary>
        private int maxCache = 30;
        private System.Threading.Thread webWorker = null;
        private System.Threading.Thread cacheWorker = null;
        private List<string> imagesWaitingDl = new List<string>();
        private List<string> imagesWaitingCache = new List<string>();
        /// <summary>
        /// Callback for each queued name; it also serves as the duplicate check, so a name that is
        /// already queued keeps its first callback.
        /// </summary>
        private Dictionary<string,AboutToWorkDel> imagesWaitingCacheMap = new Dictionary<string, AboutToWorkDel>();

        /// <summary>
        /// Scratch copies of the queues, filled under the lock so the web call and the callbacks
        /// can run outside it.
        /// </summary>
        private List<string> dlWorkList = new List<string>();
        private List<string> cacheWorkList = new List<string>();

        public ImageWorker()
        {
        }

        public void QueueImageCache(string filename, AboutToWorkDel callback)
        {
            // A null name is ignored and does not start a worker.
            if (filename == null)
            {
                return;
            }

            lock (imagesWaitingCache)
            {
                if (!imagesWaitingCacheMap.ContainsKey(filename))
                {
                    imagesWaitingCache.Add(filename);
                    imagesWaitingCacheMap.Add(filename, callback);

                    // An evicted name loses its callback as well, so it never runs.
                    if (imagesWaitingCache.Count > maxCache)
                    {
                        string f = imagesWaitingCache[0];
                        imagesWaitingCacheMap.Remove(f);
                        imagesWaitingCache.RemoveAt(0);
                    }
                    imageCacheChange = true;
                }

                // A worker is created only while none is running; the running worker picks up
                // names added later.
                if (cacheWorker == null)
                {
                    cacheWorker = ProgramManager.ThreadHandler.CreateThread(new System.Threading.ThreadStart(delegate ()
                    {
                        while (imagesWaitingCache.Count != 0)
                        {
                            // Cleared before the sleep so that any name added during the wait
                            // makes the snapshot below be skipped and the loop go round again.
                            imageCacheChange = false;
                            System.Threading.Thread.Sleep(minCacheWait);
                            try
                            {
                                cacheWorkList.Clear();
                                lock (imagesWaitingCache)
                                {
                                    if (!imageCacheChange)
                                    {
                                        foreach (string f in imagesWaitingCache)
                                        {
                                            cacheWorkList.Add(f);
                                        }
                                    }
                                }

                                if (cacheWorkList.Count > 0)
                                {
                                    foreach (string f in cacheWorkList)
                                    {
                                        // A new arrival ends the pass early; names not yet handled
                                        // are still in the queue, because only handled names are
                                        // removed.
                                        if (imageCacheChange)
                                        {
                                            break;
                                        }

                                        AboutToWorkDel callback = null;

                                        lock (imagesWaitingCache)
                                        {
                                            // The name may have been evicted since the snapshot,
                                            // in which case there is no callback and nothing runs.
                                            if (imagesWaitingCacheMap.ContainsKey(f))
                                            {
                                                callback = imagesWaitingCacheMap[f];
                                            }
                                        }

                                        // do the work
                                        if (callback != null)
                                        {
                                            // Each callback's exception is reported on its own, so
                                            // one failing name does not stop the rest of the pass.
                                            try { callback(f); }
                                            catch (Exception e2)
                                            {
                                                ProgramManager.ReportException("ImageWorker worker thread INVOKE", e2, true);
                                            }
                                        }

                                        // The name is removed after its callback whether the
                                        // callback succeeded or threw.
                                        lock (imagesWaitingCache)
                                        {
                                            imagesWaitingCacheMap.Remove(f);
                                            imagesWaitingCache.Remove(f);
                                        }
                                    }
                                }
                                cacheWorkList.Clear();
                            }
                            catch (Exception e)
                            {
                                ProgramManager.ReportException("ImageWorker worker thread", e, true);
                                // Pauses a second after an unexpected error before the loop tries
                                // again.
                                System.Threading.Thread.Sleep(1000);
                            }
                        }
                        cacheWorker = null;
                    }));
                    cacheWorker.Start();
                }
            }
        }

        public delegate void AboutToWorkDel(string filename);

        /// <summary>
        /// Queues a name for the download worker. Duplicates are found by a list scan, and the cap
        /// evicts the oldest name.
        /// </summary>
        public void QueueImageDownload(string filename)
        {
            lock (imagesWaitingDl)
            {
                if (!imagesWaitingDl.Contains(filename))
                {
                    imagesWaitingDl.Add(filename);
                    if (imagesWaitingDl.Count > maxCache)
                    {
                        imagesWaitingDl.RemoveAt(0);
                    }
                }

                if (webWorker == null)
                {
                    webWorker = ProgramManager.ThreadHandler.CreateThread(new System.Threading.ThreadStart(delegate ()
                    {
                        while (imagesWaitingDl.Count != 0)
                        {
                            try
                            {
                                // Builds a comma-separated list of quoted names: for a and b it
                                // becomes "a","b", which the web call wraps in brackets as
                                // ["a","b"].
                                string images = "";
                                dlWorkList.Clear();

                                lock (imagesWaitingDl)
                                {
                                    int i = 0;
                                    foreach (string f in imagesWaitingDl)
                                    {
                                        dlWorkList.Add(f);

                                        images += (i == 0 ? "\"" : ",\"") + f + "\"";
                                        if (i >= maxDlCount)
                                        {
                                            Console.WriteLine("maxDlCount BREAKING " + maxDlCount);
                                            break;
                                        }
                                        i++;
                                    }
                                }

                                if (images != "")
                                {
                                    string img_res = ProgramManager.WebService.download_images("[" + images + "]");

                                    // Images are stored before the batch is removed, so if the
                                    // download or StoreImages throws, the batch stays queued and
                                    // is retried after the one second pause.
                                    StoreImages(img_res);

                                    // remove the sent items
                                    lock (imagesWaitingDl)
                                    {
                                        foreach (string f in dlWorkList)
                                        {
                                            imagesWaitingDl.Remove(f);
                                        }
                                    }
                                }

                                dlWorkList.Clear();
                            }
                            catch (Exception e)
                            {
                                ProgramManager.ReportException("ImageWorker worker thread", e, true);
                                System.Threading.Thread.Sleep(1000);
                            }
                            // Short pause between batches.
                            System.Threading.Thread.Sleep(200);
                        }
                        webWorker = null;
                    }));
                    webWorker.Start();
                }
            }
        }
        
        /// <summary>
        /// Parses the download response and, unless it has an error key or lacks images, parses the
        /// images value again as a JSON array. Each entry without its own error key passes its name
        /// and image_data to SaveContactPhoto. A response that is not valid JSON throws to the
        /// caller.
        /// </summary>
        public void StoreImages(string res)
        {
            JsonValue img_res = JsonValue.Parse(res);

            if (!img_res.ContainsKey("error") && img_res.ContainsKey("images"))
            {
                // the old server did not return a json array, but instead a string holding a json array
                JsonValue imgs = JsonValue.Parse(ProgramManager.ParseJsonValue(img_res["images"]));

                foreach (JsonValue v in imgs)
                {
                    if (!v.ContainsKey("error"))
                    {
                        string name = ProgramManager.ParseJsonValue(v["name"]);
                        string base64data = ProgramManager.ParseJsonValue(v["image_data"]);

                        ProgramManager.MainHandler.SaveContactPhoto(name, base64data);
                    }
                }
            }
        }
    }
}
