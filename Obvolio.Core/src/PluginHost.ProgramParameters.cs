namespace Obvolio.Core
{
    public partial class PluginHost
    {
        /// <summary>
        /// False for a program slot that holds no preset.
        /// </summary>
        public bool IsPresetUsed(int programIndex)
        {
            return Invoke(InvokeID.GetPresetIsUsed, programIndex).ToInt32() != 0;
        }

        internal bool canParameterBeAutomated(int id)
        {
            return Invoke(InvokeID.CanParameterBeAutomated, id).ToInt32() != 0;
        }

        /// <summary>
        /// The id and value of every parameter as the given program stores them, without
        /// selecting the program.
        /// </summary>
        public unsafe PARAMENTRY[] GetAllParametersForProgram(int program)
        {
            var result = new PARAMENTRY[ParameterCount];
            if (result.Length == 0)
                return result;
            fixed (PARAMENTRY* p = result)
            {
                Interop.Plugin_GetAllParametersForProgram(Handle, program, result.Length, p);
            }
            return result;
        }
    }
}
