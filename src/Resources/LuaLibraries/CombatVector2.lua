-- Vector2: the prototype the game gives to the vectors it hands to scripts (LuaWrappers.LuaVector2).
Vector2 = Vector2 or {}
Vector2.__index = Vector2

function Vector2.new(x, y)
	return setmetatable({ x = x or 0, y = y or 0 }, Vector2)
end

Vector2.__add = function(a, b) return Vector2.new(a.x + b.x, a.y + b.y) end
Vector2.__sub = function(a, b) return Vector2.new(a.x - b.x, a.y - b.y) end
Vector2.__eq = function(a, b) return a.x == b.x and a.y == b.y end
Vector2.__tostring = function(v) return "(" .. v.x .. ", " .. v.y .. ")" end

function Vector2:Length()
	return math.sqrt(self.x * self.x + self.y * self.y)
end

function Vector2:Distance(other)
	return (other - self):Length()
end
