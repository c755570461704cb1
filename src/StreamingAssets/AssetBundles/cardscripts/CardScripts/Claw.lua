-- Melee attack on one enemy of the card's owner with its best melee weapon.
CombatUI.SelectUnit(function(ok, target)
	if ok then
		Combat.Unit:Attack(target, nil, nil, WeaponType.Melee)
	end
	Combat.EndAction(ok)
end, {team = CombatTeam.Player})
