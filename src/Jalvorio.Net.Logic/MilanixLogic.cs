/*
 * Runs a background worker that takes telegrams from two queues and passes each one to the handler
 * the data engine picks for it. A timer also triggers an hourly cleanup of the database and of old
 * contexts. Setting Enabled to true starts the worker thread. Setting it to false closes the input
 * queue and waits briefly for the thread to end. On each pass the worker checks the timer, takes
 * an item from the ready queue if it has one and otherwise from the input queue, and puts a
 * telegram back on the input queue when its handler returns false. TimeChecker reports true once
 * per elapsed span, or once per new calendar day, and restarts its timing each time it does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Jalvorio.Net.Interfaces.Adapter;
using Jalvorio.Net.Interfaces.Collections;
using Jalvorio.Net.Interfaces.Configuration;
using Jalvorio.Net.Interfaces.Database;
using Jalvorio.Net.Interfaces.Domain;
using Jalvorio.Net.Interfaces.Logic;
using NLog;


namespace Jalvorio.Net.Logic
{
    public class MilanixLogic : IMilanixLogic
    {
        #region Data members 

        /// <summary>
        /// Starts timing at construction, so the first cleanup runs only after more than 60 minutes
        /// have passed, not at start-up.
        /// </summary>
        private readonly TimeChecker m_Checker;
        private readonly ILogger m_Logger = LogManager.GetCurrentClassLogger();
        private readonly IInputQueue<IMilanixBase> m_InputQueue;
        private readonly IReadyQueue<IMilanixBase> m_ReadyQueue;
        /// <summary>
        /// Read by the worker loop as its run condition, and cleared by the worker itself when a
        /// queue returns null.
        /// </summary>
        private bool m_Enabled;
        private Thread m_WorkerThread;
       
        #endregion

        #region Construction 

        public MilanixLogic( IBroadcastLogic broadcastLogic, 
                                IRuntimeSettings configuration,
                                IInputQueue<IMilanixBase> inputQueue,
                                IReadyQueue<IMilanixBase> readyQueue, 
                                IContextCollection contextCollection,
                                IDatabaseAdapter databaseAdapter,
                                IDataEngine dataEngine)
        {
            m_InputQueue = inputQueue;
            m_ReadyQueue = readyQueue;
            m_Checker = new TimeChecker("MilanixLogic DB Cleanup", new TimeSpan(0, 60, 0));

            BroadcastLogic = broadcastLogic;
            BroadcastLogic.StateChanged += StateChanged;

            Settings = configuration;
            Contexts = contextCollection;
            DatabaseAdapter = databaseAdapter;
            DataEngine = dataEngine;
        }
        
        #endregion


        #region properties

        public IBroadcastLogic BroadcastLogic { get; }

        public IRuntimeSettings Settings { get; }

        public IContextCollection Contexts { get; }

        public IDatabaseAdapter DatabaseAdapter { get; }

        public IDataEngine DataEngine { get; }

        public bool Enabled
        {
            get { return m_Enabled; }
            set
            {
                // These checks run on every set, even when the value does not change.
                if( BroadcastLogic == null ) throw new ArgumentNullException( "BroadcastLogic", "BroadcastLogic" );
                if( Settings == null ) throw new ArgumentNullException( "Settings", "Configuration" );
                if( Contexts == null ) throw new ArgumentNullException( "Contexts", "Contexts" );
                if( DatabaseAdapter == null ) throw new ArgumentNullException( "DatabaseAdapter", "DatabaseAdapter" );
                if( m_InputQueue == null ) throw new ArgumentNullException( "m_InputQueue", "Queue" ); 
                if( DataEngine == null ) throw new ArgumentNullException( "DataEngine", "DataEngine" );

                // A thread is started or stopped only on a real change, so setting true twice does
                // not start a second worker.
                if( m_Enabled != value )
                {
                    m_Enabled = value;
                    if( m_Enabled )
                        StartThread();
                    else
                        StopThread();
                }
            }
        }

        #endregion

        #region private methods  
      
        /// <summary>
        /// Returns true when no handler is found, so the telegram is logged and dropped. Only a
        /// handler returning false causes a retry.
        /// </summary>
        private bool Handle( IMilanixBase telegram )
        {
            var handled = true;

            var handler = DataEngine.CanHandle( telegram );

            if( handler != null )
                handled = handler.Handle( telegram, Contexts );
            else
                m_Logger.Error( $"{telegram.Context} MilanixLogic.Handle: No data handler found for {telegram}" );

            return handled;
        }

        private void RunCleanup()
        {
            m_Logger.Info( "MilanixLogic.RunCleanup" );
            // For example, with ServiceAging of 7 days at noon on the 10th, contexts whose last
            // login was before noon on the 3rd count as outdated.
            var deleteTime = DateTime.Now - Settings.ServiceAging;

            DatabaseAdapter.Cleanup( Settings );

            var deleteList = new List<IServiceContext>();
            // The removal loop runs over this snapshot rather than over Contexts itself, which it
            // changes as it goes.
            deleteList.AddRange( Contexts.ToImmutableArray()
                                   .Where( context => context.TimeOfLastLogin < deleteTime ) );
            var count = deleteList.Count;
            if( count > 0 )
            {
                // A context whose DId equals this literal is never removed, however old its last
                // login.
                foreach( var context in deleteList )
                    if( context.DId != "NETMN*****" )
                    {
                        Contexts.Remove( context.Key );
                        m_Logger.Info( $" {context} MilanixLogic.RunCleanup: Removed outdated context, with last login on {context.TimeOfLastLogin}" );
                    }
            }

            // The count includes exempt contexts, so this message can be logged even when nothing
            // was removed.
            if( count > 0 )
                m_Logger.Info( $"MilanixLogic.RunCleanup: Finished, using {Contexts.Count} known service context(s)" );
        }

        private void StartThread()
        {
            // A background thread does not keep the process alive once the foreground threads have
            // finished.
            m_WorkerThread = new Thread( WorkerMethod )
            {
                IsBackground = true,
                Name = "LogicWorker",
                Priority = ThreadPriority.Normal
            };

            m_WorkerThread.Start();
        }

        /// <summary>
        /// Only logs the broadcast state. The worker does not react to it.
        /// </summary>
        private void StateChanged(object sender, EventArgs e)
        {
            m_Logger.Debug("Passive={passive}, ConflictDetected={ConflictDetected}, ", 
                BroadcastLogic.BePassive, BroadcastLogic.ConflictDetected );
        }

        private void StopThread()
        {
            m_InputQueue.CloseQueue();
            // Waits at most 300 ms, so the worker may still be running when this returns.
            m_WorkerThread?.Join( 300 );
        }

        private void WorkerMethod()
        {
            m_Logger.Info( "started" );
            while( m_Enabled )
                try
                {
                    // m_Enabled is checked again so that no cleanup starts once the worker has
                    // been disabled.
                    if( m_Checker.DoAction && m_Enabled )
                        RunCleanup();

                    IMilanixBase item;
                    var readyCount = m_ReadyQueue.Count;
                    var inputCount = m_InputQueue.Count;

                    // The ready queue takes priority. The input queue is read only when the ready
                    // queue is empty.
                    if( readyCount > 0 )
                    {
                        item = m_ReadyQueue.Dequeue();

                        if( item != null )
                        {
                            readyCount = m_ReadyQueue.Count;
                            m_Logger.Debug( $"{item.Context} {item}, dequeued from readyQueue [{readyCount}]" );
                        }
                    }
                    else
                    {
                        item = m_InputQueue.Dequeue();
                        if( item != null )
                        {
                            inputCount = m_InputQueue.Count;
                            m_Logger.Debug( $"{item.Context} {item}, dequeued from inputQueue [{inputCount}]" );
                        }
                    }

                    // A null item from either queue ends the loop by clearing m_Enabled.
                    if( item != null )
                    {
                        if( !Handle( item ) )
                        {
                            // Example: a single telegram in the input queue is dequeued
                            // (inputCount becomes 0) and its handler fails, so the worker sleeps
                            // 25 ms before requeueing it rather than retrying in a tight loop.
                            // When other input is waiting, Sleep(0) only yields the thread.
                            Thread.Sleep( inputCount == 0 ? 25 : 0 );
                            // A failed item is always put on the input queue, even if it came from
                            // the ready queue.
                            m_InputQueue.Enqueue( item );
                            inputCount = m_InputQueue.Count;
                            m_Logger.Debug( $"{item.Context} {item}, pushed back, waiting {readyCount}/{inputCount}!" );
                        }
                        else
                        {
                            m_Logger.Trace( $"{item.Context} {item}, handled, waiting {readyCount}/{inputCount}" );
                        }
                    }
                    else
                    {
                        m_Logger.Debug( "queue returned null object, closing now..." );
                        m_Enabled = false;
                    }
                }
                catch( InvalidOperationException ex )
                {
                    m_Logger.Debug( "closed in Data handler " + ex.Message );
                }
                catch( Exception ex )
                {
                    m_Logger.Error( ex );
                }
        }

        #endregion
    }

    /// <summary>
    /// Decides when a periodic action is due, either after a user-defined span or at the first
    /// check on a new calendar day.
    /// </summary>
    public class TimeChecker
    {
        #region enums 

        private enum CheckPoint
        {
            Midnight,
            UserDefined
        }
        #endregion

        #region Data members 

        private readonly CheckPoint m_CheckPoint;
        private readonly string m_Info;
        private DateTime m_LastChecked;
        private readonly TimeSpan m_SpanToCheck;
        private static readonly NLog.ILogger s_Logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region Construction 

        public TimeChecker( string info, TimeSpan span )
        {
            m_Info = info;
            m_SpanToCheck = span;
            m_CheckPoint = CheckPoint.UserDefined;
            m_LastChecked = DateTime.Now;

            s_Logger.Debug( $"Initialized a check every {m_SpanToCheck} for {m_Info}" );
        }

        /// <summary>
        /// Midnight mode. With runInitial set, MinValue makes the first DoAction read return true.
        /// </summary>
        public TimeChecker( string info, bool runInitial )
        {
            m_Info = info;
            m_CheckPoint = CheckPoint.Midnight;
            m_LastChecked = runInitial ? DateTime.MinValue : DateTime.Now;

            s_Logger.Debug( "Initialized a daily check at " + ( runInitial ? "start-up and midnight" : "midnight" ) + " for " + info );
        }

        #endregion

        #region properties 

        /// <summary>
        /// Reading this has a side effect: a true result resets m_LastChecked to now. Example: with
        /// a 60-minute span and a last check at 10:00:00, a read at exactly 11:00:00 gives false
        /// because the comparison is strict, and a read at 11:00:01 gives true and moves the last
        /// check to 11:00:01. In Midnight mode, a last check at 23:50 on one day makes the first
        /// read on the next day return true.
        /// </summary>
        public bool DoAction
        {
            get 
            {
                if( m_CheckPoint == CheckPoint.Midnight )
                {
                    if( m_LastChecked.Date < DateTime.Now.Date )
                    {
                        s_Logger.Debug( $"{m_Info}: Daily check triggered");
                        m_LastChecked = DateTime.Now;
                        return true;
                    }
                }
                else if( m_LastChecked + m_SpanToCheck < DateTime.Now  )
                {
                    s_Logger.Debug( $"{m_Info}: Check every {m_SpanToCheck} triggered" );
                    m_LastChecked = DateTime.Now;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Only exposes the time of the last trigger, or of construction if none has happened yet.
        /// It does not reset anything.
        /// </summary>
        public DateTime LastChecked
        {
            get { return m_LastChecked; }
        }

        #endregion  
    }
}
