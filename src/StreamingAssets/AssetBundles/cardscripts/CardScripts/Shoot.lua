-- Ranged attack on one enemy with the weapon that holds this card.
CombatUI.SelectUnit(function(ok, target)
	if ok then
		Combat.Unit:Attack(target)
	end
	Combat.EndAction(ok)
end, {team = CombatTeam.Enemy})
