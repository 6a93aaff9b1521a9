/*
 * Feeds the antispam updater task settings into the base updater schedule.
 */
using System;
using Configuration.SecurityForExchange.Updates;
using Enterprise.Common;
using Updater.BusinessRules.SecurityForExchange;

namespace Watchdog.Implementation.Scheduling
{
    public sealed class AntispamUpdaterScheduleProvider : UpdaterScheduleProvider
    {
        public AntispamUpdaterScheduleProvider(ICurrentTimeProvider currentTimeProvider)
            : base(currentTimeProvider)
        {
        }

        /// <summary>
        /// Write-only in practice: assigning sets UpdaterSchedule, while reading throws
        /// NotSupportedException.
        /// </summary>
        public IAntispamUpdaterTaskSubset AntispamUpdaterTaskSubset
        {
            get { throw new NotSupportedException(); }
            set { UpdaterSchedule = value; }
        }
    }
}
