/*
 * Holds the shield and health changes and the stats for one heal.
 */
namespace Derelicts {

  public class HealAction {
    public int shieldChange;
    public int healthChange;
    public Stats healStats;
  }

}
