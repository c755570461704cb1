/*
 * Contract that tests whether a string can be parsed, then parses it into a Spriter.
 */
using System.Xml.Serialization;

namespace SpriterDotNet
{
    public interface ISpriterParser
    {
        bool CanParse(string data);
        Spriter Parse(string data);
    }
}
