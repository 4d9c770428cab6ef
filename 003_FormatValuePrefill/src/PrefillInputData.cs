/*
 * Keys the one value the prefill reads; Input is numbered 1.
 */
namespace FormatValuePrefill
{
    public enum PrefillInputData
    {
        Input = 1
    }
}
