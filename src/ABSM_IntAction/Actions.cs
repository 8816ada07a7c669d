using System;

namespace ABSM_IntAction
{
    /// <summary>
    /// The T-SQL that runs each action's stored procedure; the procedures belong to the databases.
    /// </summary>
    public static class Actions
    {
        public enum ActionType
        {
            CentralEnviromentGeneration,
            ImportDoBazyMobilnej,
            ExportZBazyMobilnej,
            ImportDanychDoCentralnejBazyZTabelTymczasowych,
            Archiwizacja,
            GenerujRaporty,
            PrzydzielenieTowarówDoPrzedstawicieli
        }

        public static string GetAction(ActionType actionType)
        {
            return String.Format("exec [dbo].[{0}]", actionType);
        }
    }
}
