/*
 * Contract for a single pass that receives a Spriter object to preprocess.
 */
namespace SpriterDotNet
{
    public interface ISpriterPreprocessor
    {
        void Preprocess(Spriter spriter);
    }
}
