-- Improvised (ECA) card: the acting unit regains $Shields shields.
Combat.Unit:ChangeShieldsHealth($Shields, 0)
