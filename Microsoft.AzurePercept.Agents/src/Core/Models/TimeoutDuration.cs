/*
 * Holds an unsigned 32-bit duration value used as a timeout.
 */
using System;

namespace Core.Models
{
    public class TimeoutDuration
    {
        public System.UInt32 duration { get; set; }

        public TimeoutDuration()
        {
            
        }
    }
}
