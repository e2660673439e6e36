-- Stand-in companion addon: adds a slash command.
SLASH_SAMPLEADDON1 = "/sampleaddon"
SlashCmdList.SAMPLEADDON = function() print("Sample Addon options.") end
