/*
 * Holds an unsigned 32-bit duration value used as a timeout.
 */
using System;

namespace Core.Models
{
    public class TimeoutDuration
    {
        public uint duration { get; set; }

        public TimeoutDuration()
        {
            
        }
    }
}
