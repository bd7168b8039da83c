/*
 * Gives disk-space counter values in one of two modes. A counter built from category, counter and
 * instance names reads drive sizes through DriveInfo. A counter built with a delegate simply
 * returns Action(ActionData). Only the LogicalDisk category with the "% Free Space" or "Free
 * Megabytes" counter produces a computed value. Other name combinations, and a drive that is not
 * ready, yield 0.
 */
using System;
using AlveNix.Cag.Core.Agent.Monitoring;
using System.IO;

namespace MacAgent.Monitoring
{
    public class OSXDiskResourceCounter : ResourceCounter
    {
        /// <summary>
        /// These names are compared by exact, case-sensitive string equality against the
        /// constructor arguments.
        /// </summary>
        private const string LogicalDiskCategory = "LogicalDisk";
        private const string PhysicalDiskCategory = "PhysicalDisk";

        private const string PercentFreeCounter = "% Free Space";
        private const string MegabytesFreeCounter = "Free Megabytes";

        private string _categoryname;
        private string _countername;
        private string _instancename;

        public OSXDiskResourceCounter(string categoryName, string counterName, string instanceName, COUNTER_OPERAND operation)
        {
            this._categoryname = categoryName;
            this._countername = counterName;
            this._instancename = instanceName;
            this.CounterOperand = operation;
        }

        /// <summary>
        /// Delegate mode: the name fields stay unset, and NextValue only calls Action with
        /// ActionData.
        /// </summary>
        public OSXDiskResourceCounter(string actionData, Func<string, float> action, COUNTER_OPERAND operation)
            : base(actionData, action, operation)
        {
        }

        public override string InstanceName
        {
            get { return this._instancename; }
        }

        public override string CounterName
        {
            get { return this._countername; }
        }

        public override float NextValue()
        {
            var currentValue = 0.0f;

            // The sample count goes up on every call, whether or not a value is computed.
            this.SampleCount++;

            if (this.Action == null)
            {
                if (this._categoryname == OSXDiskResourceCounter.LogicalDiskCategory)
                {
                    // "*" and "_Total" both select the aggregate over all ready drives. Any other
                    // name is passed to DriveInfo as a single drive.
                    if (this._instancename == "*" || this._instancename == "_Total")
                    {
                        // adds up all drive totals then does an aggregate calc
                        var totalDriveSpace = 0L;
                        var totalFreeSpace = 0L;

                        foreach (var drive in DriveInfo.GetDrives())
                        {
                            if (drive.IsReady)
                            {
                                totalDriveSpace += drive.TotalSize;
                                totalFreeSpace += drive.AvailableFreeSpace;
                            }
                        }

                        if (this._countername == PercentFreeCounter)
                        {
                            // Sums are taken before dividing, so larger drives weigh more. For
                            // example, 50 of 100 GB free plus 150 of 400 GB free gives 200/500,
                            // which is 40%, not the mean of 50% and 37.5%.
                            return ((float)totalFreeSpace / totalDriveSpace) * 100;
                        }
                        if (this._countername == MegabytesFreeCounter)
                        {
                            // Bytes are converted to megabytes by dividing twice by 1024, so
                            // 1073741824 bytes gives 1024.
                            return totalFreeSpace / 1024f / 1024f;
                        }
                    }
                    else
                    {
                        var d = new DriveInfo(this._instancename);
                        if (d.IsReady)
                        {
                            if (this._countername == PercentFreeCounter)
                            {
                                // catch div by zero
                                if (d.TotalSize == 0L)
                                    return -1f;
                                // ok to do a non agregate calc for a single instance
                                // get percent free
                                // free = available/total*100
                                return ((float)d.AvailableFreeSpace / d.TotalSize) * 100;
                            }
                            if (this._countername == MegabytesFreeCounter)
                            {
                                return d.AvailableFreeSpace / 1024f / 1024f;
                            }
                        }
                    }
                }
            }
            else
            {
                return this.Action(this.ActionData);
            }
            
            // Reached for an unmatched category or counter, or a drive that is not ready, and
            // gives 0.
            return currentValue;
        }
    }
}
