namespace Obvolio.Core
{
    public partial class RecorderController
    {
        /// <summary>
        /// True while the engine is recording (started by StartRecording or by the auto-record
        /// trigger).
        /// </summary>
        public bool IsRecording
        {
            get { return Invoke((int)InvokeID.GetIsRecording).ToInt32() != 0; }
        }
    }
}
