-- Trap trigger functions, called as f(values, shipLevel) with the trap's named values.
function ShipTrapShock(values, shipLevel)
	local damage = (values.BaseDamage or 0) + (values.DamageIncrease or 0) * (shipLevel - 1)
	DamageCrew(damage)
end
