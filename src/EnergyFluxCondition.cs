/*
 * Marks every tile with the energy flux condition for the whole visit and takes the place of any
 * energy surge flag. It keeps no state, so its lifecycle and save methods do nothing, and it
 * always reports itself active.
 */
namespace Derelicts
{
    public class EnergyFluxCondition : IShipCondition
    {
        public string Name => "EnergyFlux";
        public string LocalizedName => Localize.GetText("Map/Hazard/EnergyFlux/Name", Localize.TextTable.Default);
        public UnityEngine.Sprite GetIcon()
        {
            return IconUtility.Instance.GetHazardIcon(MapTile.StatusFlags.EnergyFlux);
        }

        public string GetCurrentDescription()
        {
            return null;
        }

        public bool IsActive()
        {
            return true;
        }

        public MapTile.StatusFlags GetRoomConditionForIcon(MapTile tile, MapTile.StatusFlags current)
        {
            return current;
        }

        public MapTile.StatusFlags GetRoomConditions(MapTile tile, MapTile.StatusFlags current)
        {
            // Clearing EnergySurge before setting EnergyFlux means flux replaces a surge on the
            // same tile rather than sitting beside it.
            current &= ~(MapTile.StatusFlags.EnergySurge);
            current |= MapTile.StatusFlags.EnergyFlux;
            return current;
        }

        public void Initialize(Ship ship)
        {
            
        }

        public void Activate()
        {
            
        }

        public void Deactivate()
        {
            
        }

        public void Save()
        {
            
        }
    }
}
