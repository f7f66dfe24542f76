/*
 * Pair number and selection flag for a transformer action.
 */
namespace DravaZo.Functions.Settings
{
    public interface ITransformerActionWithPair
    {
        int PairId { get; set; }
        bool IsPairSelected { get; set; }
    }
}
