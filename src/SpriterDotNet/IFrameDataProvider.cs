/*
 * Produces FrameData from timing values and one animation, with an optional second animation that
 * defaults to null.
 */
namespace SpriterDotNet
{
    public interface IFrameDataProvider
    {
        FrameData GetFrameData(float time, float deltaTime, float factor, SpriterAnimation first, 
            SpriterAnimation second = null);
    }
}
