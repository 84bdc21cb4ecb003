namespace MC4Device_Host
{
    /// <summary>
    /// These values are implicit and run 0 to 5 in declaration order, so inserting or reordering a
    /// member changes the integer of every member after it. A stored or transmitted int would then
    /// map to the wrong stage. A transfer normally starts with ProgressStart and finishes with
    /// ProgressEnd.
    /// </summary>
    public enum ProtocolProgressEventMessageType : int
    {
        /// <summary>
        /// Before sending the initial command, start the operation
        /// </summary>
        ProgressStart,

        /// <summary>
        /// Update the structure title, type of action, the device identifier, and estimate of how many steps the operation will take
        /// </summary>
        ProgressSetParams,

        /// <summary>
        /// Update the estimated total steps
        /// </summary>
        ProgressUpdateTotalSteps,

        /// <summary>
        /// Increment the total estimated steps
        /// </summary>
        ProgressIncTotalSteps,

        /// <summary>
        /// Increment the progress value and update the message asociated with this progress step
        /// </summary>
        ProgressStep,

        /// <summary>
        /// Send the success or failure, making 100% progress if there was a failure
        /// </summary>
        ProgressEnd
    }

  
}
