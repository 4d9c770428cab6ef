/*
 * Keys the one value the prefill writes; Output takes the default value 0.
 */
namespace FormatValuePrefill
{
    public enum PrefillOutputData
    {
        Output
    }
}
