-- DalsaVik: keeps the DalsaVikDB table that the JalveLix desktop app reads from SavedVariables.
local ADDON_NAME = ...

local frame = CreateFrame("Frame")
frame:RegisterEvent("ADDON_LOADED")
frame:SetScript("OnEvent", function(_, _, name)
  if name ~= ADDON_NAME then return end
  DalsaVikDB = DalsaVikDB or {}
  DalsaVikDB.version = C_AddOns and C_AddOns.GetAddOnMetadata(ADDON_NAME, "Version") or GetAddOnMetadata(ADDON_NAME, "Version")
  if DalsaVikDB.enabled == nil then DalsaVikDB.enabled = true end
  frame:UnregisterEvent("ADDON_LOADED")
end)
