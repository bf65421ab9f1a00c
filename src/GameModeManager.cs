using System.Diagnostics;

namespace FORTNITE_OPTIMIZER
{
    // Prioridad TIEMPO REAL para el proceso del juego mientras dura la optimización
    public static class GameModeManager
    {
        private static int gamePid;

        public static void Initialize()
        {
            gamePid = 0;
        }

        public static void StartGameMode(int pid)
        {
            gamePid = pid;
            try
            {
                using (Process p = Process.GetProcessById(pid))
                    p.PriorityClass = ProcessPriorityClass.RealTime;
            }
            catch { }
        }

        public static void StopGameMode()
        {
            try
            {
                if (gamePid != 0)
                {
                    using (Process p = Process.GetProcessById(gamePid))
                        if (!p.HasExited) p.PriorityClass = ProcessPriorityClass.Normal;
                }
            }
            catch { }
            gamePid = 0;
        }
    }
}
