using System;
using HardwarePlatforms;

namespace HexLoader
{
/// <summary>
/// Polls the hardware's loopback test and raises OnFinishedEvent once it finishes or the timeout
/// passes.
/// </summary>
public class LoopbackTesterWatchdog : ILoopbackTesterMachine
    {
    /// <summary>
    /// Triggered on tester failure / timeout / finision.  Meaning that 
    /// one or both of the nodes we were watching has stopped it's test procedure.
    /// You can determine if the test succeeded by looking at the 
    /// "successful" property
    /// </summary>
    /// 
        public event ParamLessDelegate OnFinishedEvent;

        private System.Windows.Forms.Timer OneHzTimer;
        
        private BasePlatform theHardware;

        private int tickCount = 0;

        public LoopbackTesterWatchdog(ref BasePlatform  platform)
        {            
            theHardware = platform;
            OneHzTimer = new System.Windows.Forms.Timer();
            OneHzTimer.Enabled = false;
            // The timeout is counted in ticks of this interval, so changing it changes how often
            // the test is polled.
            OneHzTimer.Interval = 500; // HEY, DANGER THIS IS IMPORTANT, DO NOT HASTLY CHANGE.
            OneHzTimer.Tick += OneHzTimer_Event;            
        }


        #region ILoopbackTesterMachine Members

        public void Run()
        {
            tickCount = 0;
            OneHzTimer.Enabled = true;
        }

        public bool successful
        {
            get 
            {                
                return theHardware.hasCanTestSuccessfullyRun();
            }
        }

        public bool finished
        {
            get 
            {
                return theHardware.hasCanTestProcessFinished();
            }
        }

        public bool timeout
        {
            get 
            {
                // 10 second timeout.
                return tickCount > (10000/OneHzTimer.Interval); 
            }
        }

        #endregion


        private void updateTesterState()
        {
            if (timeout) { raiseFinished(); }
            else if (theHardware.hasCanTestProcessFinished()) { raiseFinished();  }
        }


        private void raiseFinished()
        {
            if (OnFinishedEvent != null)
            {
                try
                {
                    OnFinishedEvent();
                }
                catch (Exception theException)
                {
                    Console.WriteLine( theException.Message);
                }
                // The timer only stops when a listener exists; with none, ticks go on and timeout
                // keeps growing.
                OneHzTimer.Enabled = false;
            }
        }

        private void OneHzTimer_Event(object sender, EventArgs e)
        {
            tickCount++;
            updateTesterState();
            Console.WriteLine("OneHzTimer Hit");
        }
    }
}
