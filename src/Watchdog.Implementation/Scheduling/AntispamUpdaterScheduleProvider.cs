using System;
using Configuration.SecurityForExchange.Updates;
using Enterprise.Common;
using Enterprise.Configuration.Subsets.Updates;
using Updater.BusinessRules.SecurityForExchange;

namespace Watchdog.Implementation.Scheduling
{
    public sealed class AntispamUpdaterScheduleProvider : UpdaterScheduleProvider
    {
        public AntispamUpdaterScheduleProvider(ICurrentTimeProvider currentTimeProvider)
            : base(currentTimeProvider)
        {
        }

        public IAntispamUpdaterTaskSubset AntispamUpdaterTaskSubset
        {
            get { throw new NotSupportedException(); }
            set { UpdaterSchedule = (IFrequentScheduleConfiguration)value; }
        }
    }
}
