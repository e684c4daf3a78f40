/*
 * Event data for one meter reading: meter id, value and timestamp. None of them can change after
 * construction.
 */
using System;

namespace TelneDor.OPC.Core.Models
{
    public class MeterReadingEventArgs : EventArgs
    {
        public MeterReadingEventArgs(int meterId, double value, DateTime timestamp)
        {
            MeterId = meterId;
            MeterValue = value;
            Timestamp = timestamp;
        }

        public int MeterId { get; }
        public double MeterValue { get; }
        public DateTime Timestamp { get; }
    }
}
