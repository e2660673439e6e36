-- Stand-in addon: prints a greeting when the game loads it.
local frame = CreateFrame("Frame")
frame:RegisterEvent("PLAYER_LOGIN")
frame:SetScript("OnEvent", function() print("Sample Addon loaded.") end)
