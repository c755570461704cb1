/*
 * Reports which downloadable content packs are installed, each identified by an integer.
 */
using DG.Tweening;
using InControl;
using System.Collections.Generic;
using System.Xml.Schema;

namespace Derelicts
{
    public interface IDLCManager
    {
        void Initialize();

        bool IsDLCInstalled(int dlc);

        List<int> GetInstalledDLCs();
    }
}
