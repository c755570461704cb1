-- Sets an enemy burning: $Burn damage at the end of each of its turns, for $Turns turns. Burns never hit critically.
CombatUI.SelectUnit(function(ok, target)
	if ok then
		target:AddEffect("", $Turns, function(e)
			target:ApplyDamage($Burn, { { StatType.CriticalChance, Modifier.Add, -100 } })
		end, nil, StatFlags.NegativeEffect)
	end
	Combat.EndAction(ok)
end, {team = CombatTeam.Enemy})
