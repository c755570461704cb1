using InControl;
using System.Xml.Schema;

namespace Derelicts
{
}
