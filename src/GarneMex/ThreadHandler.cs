/*
 * Tracks worker threads, runs queued actions one after another on a single worker, and coordinates
 * application-wide stop-and-restart operations. The constructor starts a checker thread that polls
 * the date every second and queues DayChanged. The Schedule methods set flags under monitorLocker
 * and start a monitor thread, which stops the application, waits until no tracked thread is alive,
 * then performs one scheduled operation and exits, starting again if new flags arrived meanwhile.
 * QueueAction adds to mainActionQueue and starts a worker through CreateThread, so the monitor
 * also waits for queued actions to finish.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;

namespace GarneMex
{
    public class ThreadHandler
    {
        /// <summary>
        /// Pending requests for the monitor thread, set by the Schedule methods and read and
        /// cleared together in monitorThread, always under monitorLocker.
        /// </summary>
        bool reloadScheduled = false;
        bool unauthorizedScheduled = false;
        bool extensionChangedScheduled = false;
        bool resetWithReload = false;
        bool queueToEventsScheduled = false;

        public Thread ReloadLocalContacts;
        
        /// <summary>
        /// Threads returned by CreateThread; dead ones are removed only on the next CreateThread
        /// call, and the monitor counts just the live ones.
        /// </summary>
        List<Thread> threads;
        List<Action> mainActionQueue;

        /// <summary>
        /// Non-null while a monitor thread exists; it is set and cleared only while monitorLocker
        /// is held.
        /// </summary>
        Thread monitor;
        /// <summary>
        /// The queue worker, guarded by mainLocker; the worker itself sets it back to null once it
        /// finds the queue empty.
        /// </summary>
        Thread main;
        /// <summary>
        /// Passed to StopApplication on each monitor pass; ScheduleWebServiceReconnect turns it off
        /// and ClearSchedules turns it back on.
        /// </summary>
        bool showLoadingScreen = true;
        private Thread systemChecker;

        public readonly Object threadsLocker = new Object();
        public readonly Object mainLocker = new Object();
        private readonly Object monitorLocker = new Object();
        public delegate void SystemCheckerDelegate(Object arg);
        public event SystemCheckerDelegate DayChanged;

        public ThreadHandler()
        {
            threads = new List<Thread>();
            mainActionQueue = new List<Action>();
            // The checker thread is created directly and not through CreateThread, so it is not
            // tracked and the monitor never waits for it. Its loop has no exit.
            systemChecker = new Thread(() =>
            {
                string lastDay = null;

                while (true)
                {
                    try
                    {
                        // The comparison string joins the year, month and day numbers without
                        // separators.
                        string ThisDay = System.DateTime.Now.Year.ToString() + System.DateTime.Now.Month.ToString() + System.DateTime.Now.Day.ToString();

                        // The first pass only records the day, so no DayChanged fires at startup.
                        if (lastDay == null)
                        {
                            lastDay = ThisDay;
                        }
                         else if (ThisDay != lastDay)
                        {
                            System.Console.WriteLine("Day changed from " + lastDay + " to " + ThisDay);
                            lastDay = ThisDay;
                            // DayChanged runs on the queued-action worker, not on this thread, and
                            // receives the current DateTime as its object argument.
                            QueueAction(() =>
                            {
                                if (DayChanged != null) DayChanged(System.DateTime.Now);
                            });

                        }

                        System.Threading.Thread.Sleep(1000);
                    }
                    catch (Exception e)
                    {
                        ProgramManager.ReportException("systemCheckerThread", e, true);
                    }
                }
            });
            systemChecker.Start();
        }

        /// <summary>
        /// Forgets the tracked threads without stopping them, so GetActiveThreadCount returns 0
        /// afterwards even if some are still running.
        /// </summary>
        public void ClearThreads()
        {
            try
            {
                Monitor.Enter(threadsLocker);
                threads.Clear();
            }
            catch (Exception e)
            {
                ProgramManager.ReportException("ClearThreads", e, true);
            }
            finally
            {
                Monitor.Exit(threadsLocker);
            }
        }

        /// <summary>
        /// Returns an unstarted thread that the caller must Start. An unstarted thread is not
        /// alive, so it is pruned if another CreateThread call comes first, and it is never counted
        /// as active.
        /// </summary>
        public Thread CreateThread(ThreadStart action)
        {
            try
            {
                Monitor.Enter(threadsLocker);
                // Walking backwards lets RemoveAt drop an entry without shifting the indexes that
                // are still to be checked.
                for (int x = threads.Count - 1; x >= 0; x--)
                {
                    if (!threads[x].IsAlive)
                    {
                        threads.RemoveAt(x);
                    }
                }
                Console.WriteLine("threads.Count " + threads.Count.ToString());
                Thread thread = new Thread(action);
                threads.Add(thread);
                return thread;
            }
            catch (Exception e)
            {
                ProgramManager.ReportException("CreateThread", e, true);
                return null;
            }
            finally
            {
                Monitor.Exit(threadsLocker);
            }

        }

        /// <summary>
        /// The count can include dead threads that have not been pruned yet, and it is read without
        /// taking threadsLocker.
        /// </summary>
        public int GetNumberOfThreads()
        {
            LogThreadStates();
            return threads.Count;
        }

        public int GetActiveThreadCount()
        {

            int count = 0;
            if (threads != null)
            {
                // ToList takes a copy, so threads added or removed by other code during the count
                // do not break the loop; no lock is taken here.
                foreach (Thread th in threads.ToList())
                {
                    if (th != null && th.IsAlive)
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Aborts every live tracked thread and then empties the list, all while holding
        /// threadsLocker.
        /// </summary>
        public void KillAllThreads()
        {
            try
            {
                Monitor.Enter(threadsLocker);
                if (threads != null)
                {
                    foreach (Thread th in threads.ToList())
                    {
                        if (th.IsAlive)
                        {
                            th.Abort();
                        }
                    }
                    threads.Clear();
                }
            }
            catch (Exception e)
            {
                ProgramManager.ReportException("KillAllThreads", e, true);
            }
            finally
            {
                Monitor.Exit(threadsLocker);
            }
        }

        public void LogThreadStates()
        {
            foreach (Thread th in threads.ToList())
            {
                if (th.IsAlive)
                {
                    Console.WriteLine(th.ThreadState);
                    Console.WriteLine(th.IsAlive);
                    Console.WriteLine(th.IsBackground);
                    Console.WriteLine(th.IsThreadPoolThread);
                }
                else
                {
                    Console.WriteLine("Thread is dead");
                }
            }
        }

        /// <summary>
        /// Each Schedule method sets its flag and checks the monitor in the same monitorLocker
        /// block, which pairs with the final check in monitorThread so a request is never left
        /// without a monitor to handle it.
        /// </summary>
        public void ScheduleNotAuthorized()
        {
            lock (monitorLocker)
            {
                unauthorizedScheduled = true;
                runMonitorThread();
            }
        }

        /// <summary>
        /// The reset request is sticky: after ScheduleReload(true), a later ScheduleReload() leaves
        /// resetWithReload true until the flags are cleared.
        /// </summary>
        public void ScheduleReload(Boolean reset = false)
        {
            lock (monitorLocker)
            {
                reloadScheduled = true;
                if (!resetWithReload)
                {
                    resetWithReload = reset;
                }
                runMonitorThread();
            }
        }

        public void ScheduleExtensionChanged()
        {
            // PrepareExtensionChanged runs on the caller's thread, before the lock is taken, on
            // every call.
            ProgramManager.PrepareExtensionChanged();
            lock (monitorLocker)
            {
                extensionChangedScheduled = true;
                runMonitorThread();
            }
        }

        /// <summary>
        /// The nested ScheduleReload takes monitorLocker again on the same thread, which C# lock
        /// allows. The result is a reload without a content reset that runs with the loading screen
        /// turned off.
        /// </summary>
        public void ScheduleWebServiceReconnect()
        {
            lock (monitorLocker)
            {
                showLoadingScreen = false;
                ScheduleReload(false);
            }
        }

        public void ScheduleQueueToEvents()
        {
            lock (monitorLocker)
            {
                queueToEventsScheduled = true;
                runMonitorThread();
            }
        }

        /// <summary>
        /// Callers hold monitorLocker, so no two monitor threads are started at once.
        /// </summary>
        void runMonitorThread()
        {
            if (monitor == null)
            {
                monitor = new Thread(monitorThread);
                monitor.Start();
            }
        }

        /// <summary>
        /// Every 500 ms it stops the application and checks for live tracked threads. Once none are
        /// left, it takes and clears all flags and acts on exactly one: not-authorized first, then
        /// extension change, then reload, then queue-to-events, the last three only when
        /// ProgramManager.Init is true. Flags of lower priority in the same snapshot are dropped;
        /// for example, with reload and queue-to-events both set, only Reload runs.
        /// </summary>
        void monitorThread()
        {
            while (true)
            {
                try
                {
                    // StopApplication is called on every pass, including while it waits for
                    // threads to end.
                    ProgramManager.StopApplication(showLoadingScreen);

                    if (GetActiveThreadCount() == 0)
                    {
                        bool unauthorized, extensionChanged, reload, reset, queueToEvents;
                        lock (monitorLocker)
                        {
                            unauthorized = unauthorizedScheduled;
                            extensionChanged = extensionChangedScheduled;
                            reload = reloadScheduled;
                            reset = resetWithReload;
                            queueToEvents = queueToEventsScheduled;
                            // Clearing inside the same lock as the snapshot means that flags set
                            // after this point survive and trigger a restart at the end.
                            ClearSchedules();
                        }
                        if (unauthorized)
                        {
                            ProgramManager.MainHandler.NotAuthorized();
                            break;
                        }
                        else if (ProgramManager.Init && extensionChanged)
                        {
                            Console.WriteLine("extensionChangedScheduled");
                            ProgramManager.StartExtensionChanged();
                            break;
                        }
                        else if (ProgramManager.Init && reload)
                        {
                            Console.WriteLine("reloadScheduled");

                            if (reset)
                            {
                                ProgramManager.ResetContent();
                            }

                            ProgramManager.Reload();
                            break;
                        }
                        else if (ProgramManager.Init && queueToEvents)
                        {
                            Console.WriteLine("queueToEventsScheduled");
                            ProgramManager.QueueToEvents();
                            break;
                        }
                        else
                        {
                            Console.WriteLine("No schedule was found");
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    ProgramManager.ReportException("monitorThread", e, true);
                    lock (monitorLocker)
                    {
                        ClearSchedules();
                    }
                    break;
                }
                finally
                {
                    // Runs on break as well, so the thread sleeps 500 ms before it exits.
                    System.Threading.Thread.Sleep(500);
                }
            }

            // Clearing monitor and checking the flags in one locked block means a Schedule call
            // either sees a running monitor that will pick up its flag here, or sees null and
            // starts a new one.
            lock (monitorLocker)
            {
                monitor = null;
                if (reloadScheduled || unauthorizedScheduled || extensionChangedScheduled || queueToEventsScheduled)
                {
                    runMonitorThread();
                }
            }
        }

        /// <summary>
        /// Callers must hold monitorLocker; besides the flags, this also brings back the loading
        /// screen for the next stop.
        /// </summary>
        void ClearSchedules()
        {
            reloadScheduled = false;
            unauthorizedScheduled = false;
            extensionChangedScheduled = false;
            queueToEventsScheduled = false;
            resetWithReload = false;
            showLoadingScreen = true;
        }

        /// <summary>
        /// Null actions are ignored. The list and the worker reference use separate locks. The
        /// worker checks for an empty queue and clears main while holding mainLocker, and this
        /// method takes mainLocker after adding, so a new action is either seen by the running
        /// worker or starts a new one.
        /// </summary>
        public void QueueAction(Action newAction)
        {
            if (newAction == null) return;

            lock (mainActionQueue)
            {
                mainActionQueue.Add(newAction);
            }

            lock (mainLocker)
            {
                if (main == null)
                {
                    // Creating the worker through CreateThread puts it in the tracked list, so the
                    // monitor waits for pending actions before acting.
                    main = CreateThread(() =>
                    {
                        while (true)
                        {
                            lock (mainLocker)
                            {
                                if (mainActionQueue.Count == 0)
                                {
                                    main = null;
                                    break;
                                }
                            }
                            try
                            {
                                List<Action> tempQueue;
                                lock (mainActionQueue)
                                {
                                    // Working on a copy lets an action queue further actions
                                    // without changing the list being looped over; those run on
                                    // the next outer pass.
                                    tempQueue = mainActionQueue.ToList();
                                }
                                foreach (Action mainAction in tempQueue)
                                {
                                    lock (mainActionQueue)
                                    {
                                        // Each action is removed just before it runs, so one that
                                        // throws is not run again. The rest of the copy stays
                                        // queued and runs on the next outer pass after the
                                        // exception is reported.
                                        mainActionQueue.Remove(mainAction);
                                    }
                                    if (mainAction != null) mainAction();
                                }
                            }
                            catch (Exception e)
                            {
                                ProgramManager.ReportException("Main worker thread", e, true);
                            }
                        }
                    });
                    main.Start();
                }
            }

        }
    }
}
