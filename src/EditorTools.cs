using InControl;
using System.Xml.Schema;
using static ARC.Lua;

namespace Derelicts
{
}
