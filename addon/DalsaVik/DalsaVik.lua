-- DalsaVik: keeps the DalsaVikDB table that the JalveLix desktop app reads from SavedVariables.
local ADDON_NAME = ...

local frame = CreateFrame("Frame")
frame:RegisterEvent("ADDON_LOADED")
frame:SetScript("OnEvent", function(self, _, name)
  if name ~= ADDON_NAME then return end
  -- The game has loaded the saved table by now; create it on the first run.
  DalsaVikDB = DalsaVikDB or {}
  self:UnregisterEvent("ADDON_LOADED")
end)
