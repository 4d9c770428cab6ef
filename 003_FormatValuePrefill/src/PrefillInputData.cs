namespace FormatValuePrefill
{
    public enum PrefillInputData
    {
        /// <summary>
        /// Input is explicitly numbered 1 instead of the default 0.
        /// </summary>
        Input = 1
    }
}
