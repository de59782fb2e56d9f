using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.ServiceProcess;

namespace Binarnik
{

    // Служба: в каждой сессии ограничиваемого пользователя держит ровно одного агента
    internal class BinarnikService : ServiceBase
    {
        readonly ManualResetEvent stop = new ManualResetEvent(false);
        /// <summary>
        /// Session id maps to the pid of the agent this service started.
        /// </summary>
        readonly Dictionary<int, int> agents = new Dictionary<int, int>();
        Thread thread;
        System.Threading.Timer updateTimer;
        string lastUpdateError;
        bool safeNoted;

        public BinarnikService()
        {
            ServiceName = Paths.ServiceName;
            CanStop = true;
            CanShutdown = true;
        }

        protected override void OnStart(string[] args)
        {
            thread = new Thread(Loop) { IsBackground = true, Name = "binarnik" };
            thread.Start();
            // Первая проверка — через пару минут после старта: ПК и сеть могли
            // только что проснуться
            if (!Native.SafeMode) updateTimer = new System.Threading.Timer(
                delegate { CheckUpdate(); }, null, TimeSpan.FromMinutes(2), TimeSpan.FromHours(1));
        }

        void CheckUpdate()
        {
            try { Updater.Check(); lastUpdateError = null; }
            catch (Exception e)
            {
                // про один и тот же сбой не повторяем каждый час
                if (e.Message != lastUpdateError) Logger.Write("Обновление: " + e.Message);
                // A success clears this, so the same error recurring later is logged again.
                lastUpdateError = e.Message;
            }
        }
        protected override void OnStop() { Shutdown(); }
        protected override void OnShutdown() { Shutdown(); }

        void Shutdown()
        {
            // Signal stop before anything else so the loop starts no new agents while they are
            // being killed.
            stop.Set();
            if (updateTimer != null) updateTimer.Dispose();
            // Give the loop up to 10 s to finish its current pass.
            if (thread != null) thread.Join(10000);
            // Only agents this service started are in the map. One found only through its mutex is
            // not killed.
            foreach (int pid in agents.Values)
            {
                try { Process p = Process.GetProcessById(pid); try { p.Kill(); } finally { if (p != null) p.Dispose(); } }
                catch (Exception) { }
            }
            Logger.Write("Служба остановлена");
        }

        void Loop()
        {
            Logger.Write("Служба запущена");
            string oldErr = null;
            do
            {
                // A pass runs every 3 s. A repeated error is logged once until it changes or a
                // pass succeeds.
                try { Supervise(); oldErr = null; }
                catch (Exception e) { if (e.Message != oldErr) Logger.Write("Служба: ошибка " + e.Message); oldErr = e.Message; }
            }
            while (!stop.WaitOne(3000));
        }

        void Supervise()
        {
            // Config is reloaded every pass, so changes to who is limited apply within about 3 s.
            Config cfg = Config.Load();
            if (Native.SafeMode)
            {
                // В безопасном режиме агент не работает — детей выводим из учётных записей
                if (!safeNoted) { Logger.Write("Безопасный режим — выход из учётных записей детей"); safeNoted = true; }
                // This repeats every pass, so a child who logs on again in Safe Mode is logged off
                // within seconds.
                foreach (int sid in Native.ActiveSessions())
                    if (cfg.IsTarget(Native.SessionUser(sid)))
                        Native.WTSLogoffSession(IntPtr.Zero, sid, false);
                return;
            }
            foreach (int sid in Native.ActiveSessions())
            {
                string user = Native.SessionUser(sid);
                if (!cfg.IsTarget(user)) continue;
                if (AgentAlive(sid)) continue;
                try
                {
                    agents[sid] = Native.StartInSession(sid, "\"" + Paths.InstalledExe + "\" agent");
                    Logger.Write("Агент запущен для " + user + " (сессия " + sid + ")");
                }
                catch (Exception e) { Logger.Write("Не смог запустить агента для " + user + ": " + e.Message); }
            }
        }

        bool AgentAlive(int session)
        {
            int pid;
            if (agents.TryGetValue(session, out pid))
            {
                // Guards against pid reuse: the process must be alive and in the same session.
                try { using (Process p = Process.GetProcessById(pid)) if (!p.HasExited && p.SessionId == session) return true; }
                catch (Exception) { }
                agents.Remove(session);
            }
            // An existing mutex means an agent already runs in the session, even one this instance
            // didn't start. Access denied still proves it exists.
            try { System.Threading.Mutex.OpenExisting(Program.AgentMutex(session, true)).Dispose(); return true; }
            catch (WaitHandleCannotBeOpenedException) { return false; }
            catch (UnauthorizedAccessException) { return true; }
        }
    }
}
