// The names under which the modules call the parchment text styles and the one power snapshot.
global using TextStyle = PRIRONOR.Shared.UI.ParchmentText;
global using PowerSnapshot = PRIRONOR.Shared.Progression.EncounterPower;
