/*
 * Keeps the pane wired to a live renvalia server from a background thread. Each Tick reads the
 * instance record and pings it. Depending on the result it keeps or switches the connection,
 * tolerates a few failed checks, waits for an installer, backs off, or connects to or starts a
 * server, then tells the IPaneView what to show. Tick returns how long to sleep. The loop sleeps
 * on an AutoResetEvent, so RequestRetry, Poke and Dispose can cut the wait short. A retry request
 * clears the start backoff and skips both the grace counting and the installer check.
 */
using System;
using System.Threading;
namespace Renvalia.SolidWorksAddin
{
    internal sealed class Watchdog : IDisposable
    {
        /// <summary>
        /// Consecutive failed pings tolerated before giving up: 6 while the record still matches
        /// and its pid is alive, 2 when the record is missing or replaced.
        /// </summary>
        private const int PatienceAlive=6;
        private const int PatienceGone=2;
        private static readonly TimeSpan HealthyInterval=TimeSpan.FromSeconds(5);
        private static readonly TimeSpan WaitingInterval=TimeSpan.FromSeconds(10);
        private readonly IPaneView view;
        private readonly Thread thread;
        /// <summary>
        /// Written by callers on other threads and read by the watchdog thread, hence volatile.
        /// </summary>
        private volatile bool stopping,retryRequested;
        /// <summary>
        /// Read and written only on the watchdog thread, in Tick and Connect.
        /// </summary>
        private RenvaliaInstance current;
        private int unhealthy,failedStarts;
        private readonly AutoResetEvent wake=new AutoResetEvent(false);
        /// <summary>
        /// UTC time before which no automatic start is attempted; MinValue means no backoff is
        /// pending.
        /// </summary>
        private DateTime nextStartAt=DateTime.MinValue;
        public Watchdog(IPaneView view)
        {
            this.view=view;
            thread=new Thread(Run){IsBackground=true,Name="renvalia watchdog"};
        }
        public void Start(){thread.Start();}
        /// <summary>
        /// The flag is read and cleared at the start of the next Tick. Set wakes the thread so that
        /// tick runs at once, not after the current interval.
        /// </summary>
        public void RequestRetry(){retryRequested=true;wake.Set();}
        public void Poke(){wake.Set();}
        /// <summary>
        /// stopping is set before the wake, so the loop exits instead of ticking again. The join is
        /// bounded to one second. The thread is a background thread, so it does not keep the
        /// process alive.
        /// </summary>
        public void Dispose()
        {
            stopping=true;
            try{wake.Set();}catch{}
            try{thread.Join(TimeSpan.FromSeconds(1));}catch{}
            wake.Close();
        }
        private void Run()
        {
            Log.Info("watchdog started");
            while(!stopping)
            {
                TimeSpan wait;
                try{wait=Tick();}
                catch(Exception e){Log.Error("watchdog tick failed",e);wait=WaitingInterval;}
                if(stopping) break;
                wake.WaitOne(wait);
            }
            Log.Info("watchdog stopped");
        }
        private TimeSpan Tick()
        {
            bool retry=retryRequested;
            retryRequested=false;
            if(retry){failedStarts=0;nextStartAt=DateTime.MinValue;}
            // Prove that the server we are wired to still answers.
            RenvaliaInstance found=RenvaliaProcess.ReadInstance();
            string failure=null;
            if(found!=null&&RenvaliaProcess.Ping(found,out failure))
            {
                unhealthy=0;
                failedStarts=0;
                nextStartAt=DateTime.MinValue;
                // Reconnect on the first success, when the server changed, or when a retry forces
                // the pane to reload the app.
                if(current==null||!found.SameAs(current)||retry)
                {
                    Log.Info(current!=null
                        ?"renvalia moved to "+found+"; reconnecting"
                        :"connected to renvalia ("+found+")");
                    Connect(found);
                }
                return HealthyInterval;
            }
            if(current!=null&&!retry)
            {
                // Grace: a server whose record still matches ours and whose pid
                // is alive is probably reloading, so it gets more failed checks
                // before it is given up than one that is missing or replaced.
                bool reloading=found!=null&&found.SameAs(current)&&RenvaliaProcess.IsAlive(found.Pid);
                unhealthy++;
                if(unhealthy==1)
                    Log.Warn("renvalia did not answer ("+(found==null?"no instance.json":failure)+")",null);
                int patience=reloading?PatienceAlive:PatienceGone;
                // Example for a reloading server: failures 1 to 5 return here and recheck in 5 s.
                // The sixth falls through to the installer check and the start path.
                if(unhealthy<patience) return HealthyInterval;
                Log.Warn("renvalia is gone after "+unhealthy+" failed checks; reconnecting",null);
            }
            // While the installer runs, starting a server would hand the panel
            // one whose files are about to be replaced.
            if(!retry&&RenvaliaProcess.InstallerRunning())
            {
                Show(v=>v.ShowStarting("Waiting for the renvalia update to finish…"));
                // Dropping current means the next tick connects through the success path, or skips
                // grace counting if the ping still fails.
                current=null;
                return WaitingInterval;
            }
            // Nobody left to wire to: connect to a server that is around, start
            // one otherwise. A failed attempt backs off before trying again.
            if(!retry&&DateTime.UtcNow<nextStartAt) return WaitingInterval;
            current=null;
            unhealthy=0;
            try
            {
                // Gets a predicate that reports shutdown and a callback that shows the starting
                // page.
                RenvaliaInstance inst=RenvaliaProcess.ConnectOrStart(
                    ()=>stopping,
                    ()=>Show(v=>v.ShowStarting("Starting renvalia…")));
                failedStarts=0;
                nextStartAt=DateTime.MinValue;
                Log.Info("connected to renvalia ("+inst+")");
                Connect(inst);
                return HealthyInterval;
            }
            catch(StartException e)
            {
                // A failure during shutdown is neither counted nor shown.
                if(stopping) return WaitingInterval;
                failedStarts++;
                // Example: a third consecutive failure sets nextStartAt 2 minutes ahead. Ticks
                // keep running every 10 s and return early at the gate above until that time
                // passes.
                TimeSpan backoff=Backoff(failedStarts);
                nextStartAt=DateTime.UtcNow+backoff;
                Log.Warn("renvalia could not start (attempt "+failedStarts
                    +", next automatic try in "+(int)backoff.TotalSeconds+" s): "+e.Message,null);
                Show(v=>v.ShowError(e.Message));
                return WaitingInterval;
            }
        }
        private void Connect(RenvaliaInstance inst)
        {
            current=inst;
            unhealthy=0;
            Show(v=>v.ShowApp(inst));
        }
        /// <summary>
        /// Updates are dropped once stopping, and view exceptions are logged so they cannot abort a
        /// tick.
        /// </summary>
        private void Show(Action<IPaneView> action)
        {
            if(stopping) return;
            try{action(view);}
            catch(Exception e){Log.Warn("pane update failed",e);}
        }
        // Delay before the next automatic start, growing with each failure.
        private static TimeSpan Backoff(int failures)
        {
            // 30 s, 1, 2, 4 minutes, then 5 minutes for the fifth failure and every one after.
            switch(failures)
            {
                case 1: return TimeSpan.FromSeconds(30);
                case 2: return TimeSpan.FromMinutes(1);
                case 3: return TimeSpan.FromMinutes(2);
                case 4: return TimeSpan.FromMinutes(4);
                default: return TimeSpan.FromMinutes(5);
            }
        }
    }
    /// <summary>
    /// The pane's content. The watchdog owns the cadence; this is what it
    /// shows.
    /// </summary>
    internal interface IPaneView
    {
        void ShowStarting(string text);
        void ShowError(string reason);
        void ShowApp(RenvaliaInstance instance);
    }
}
