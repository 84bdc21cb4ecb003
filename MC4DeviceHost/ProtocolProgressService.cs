/*
 * Keeps one process-wide progress state in static properties and broadcasts every change as a
 * ProtocolProgressEventMessage through Messenger.Default, logging each call to CodeSite. A run
 * starts with ProgressInitialize, adjusts step and total with the set, update and increment calls,
 * advances with ProgressStep, and ends with ProgressFinalize. Each change recomputes the
 * percentage from step and total, so every caller shares and overwrites the same counters.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using DevExpress.Mvvm;
using Raize.CodeSiteLogging;

namespace MC4Device_Host
{
    public static class ProtocolProgressService
    {
        public static void ProgressInitialize(string methodname)
        {
            CodeSite.Send(CodeSiteMsgType.Violet, "ProgressInitialize(" + methodname + ")");
            // Resets to step 0 of 100, so a run that never sets its own total still shows
            // percentages.
            ProgressBarValue = 0;
            ProgressBarStep = 0;
            ProgressBarTotal = 100;
            InProgress = true;
            Messenger.Default.Send(new ProtocolProgressEventMessage(ProtocolProgressEventMessageType.ProgressStart, methodname, ProgressBarValue));
        }

        public static void ProgressSetParams(string methodname, int step, int totalsteps)
        {
            CodeSite.Send(CodeSiteMsgType.Violet, string.Format("ProgressSetParams({0}, {1}, {2})", methodname, step, totalsteps));
            ProgressBarStep = step;
            ProgressBarTotal = totalsteps;
            // A zero total gives 0% instead of dividing by zero. Otherwise the value is
            // 100*step/total, rounded with Math.Round's default to-even rule: step 3 of 8 gives
            // 37.5, which rounds to 38.
            if (ProgressBarTotal == 0) ProgressBarValue = 0;
            else ProgressBarValue = (int)Math.Round((100.0 * ProgressBarStep) / ProgressBarTotal);
            Messenger.Default.Send(new ProtocolProgressEventMessage(ProtocolProgressEventMessageType.ProgressSetParams, methodname, ProgressBarValue));
        }

        public static void ProgressUpdateTotalSteps(string methodname, int totalsteps)
        {
            CodeSite.Send(CodeSiteMsgType.Violet, string.Format("ProgressSetTotalSteps({0}, {1})", methodname, totalsteps));
            ProgressBarTotal = totalsteps;
            // The step is not clamped here, so a total smaller than the current step gives a value
            // above 100 until the next ProgressStep.
            if (ProgressBarTotal == 0) ProgressBarValue = 0;
            else ProgressBarValue = (int)Math.Round((100.0 * ProgressBarStep) / ProgressBarTotal);
            Messenger.Default.Send(new ProtocolProgressEventMessage(ProtocolProgressEventMessageType.ProgressUpdateTotalSteps, methodname, ProgressBarValue));
        }

        public static void ProgressIncTotalSteps(string methodname, int increment)
        {
            CodeSite.Send(CodeSiteMsgType.Violet, string.Format("ProgressIncTotalSteps({0}, {1})", methodname, increment));
            // A negative increment shrinks the total.
            ProgressBarTotal += increment;
            if (ProgressBarTotal == 0) ProgressBarValue = 0;
            else ProgressBarValue = (int)Math.Round((100.0 * ProgressBarStep) / ProgressBarTotal);
            Messenger.Default.Send(new ProtocolProgressEventMessage(ProtocolProgressEventMessageType.ProgressIncTotalSteps, methodname, ProgressBarValue));
        }

        public static void ProgressStep(string methodname, int stepsize=1)
        {
            CodeSite.Send(CodeSiteMsgType.Violet, string.Format("ProgressStep({0}, {1})", methodname, stepsize));
            ProgressBarStep += stepsize;
            // Clamps the step into 0..total, so stepping past the end stays at 100% and a negative
            // stepsize cannot go below 0.
            ProgressBarStep = Math.Max(0, Math.Min(ProgressBarTotal, ProgressBarStep));
            if (ProgressBarTotal == 0) ProgressBarValue = 0;
            else ProgressBarValue = (int)Math.Round((100.0 * ProgressBarStep) / ProgressBarTotal);
            Messenger.Default.Send(new ProtocolProgressEventMessage(ProtocolProgressEventMessageType.ProgressStep, methodname, ProgressBarValue));
        }

        public static void ProgressFinalize(string methodname)
        {
            // Only clears InProgress. Step, total and value keep their last numbers until the next
            // ProgressInitialize, and the end message reports that last value.
            InProgress = false;
            CodeSite.Send(CodeSiteMsgType.Violet, "ProgressFinalize(" + methodname + ")");
            Messenger.Default.Send(new ProtocolProgressEventMessage(ProtocolProgressEventMessageType.ProgressEnd, methodname, ProgressBarValue));
        }


        /// <summary>
        /// The setters are private, so these change only through the methods above.
        /// </summary>
        public static int ProgressBarStep { get; private set; } = 0;
        public static int ProgressBarTotal { get; private set; } = 100; 
        public static int ProgressBarValue { get; private set; } = 0; 
        public static bool InProgress { get; private set; } = false;

    }//class
}//ns
