// The names under which the modules call the one wood/parchment kit, its palette, its text styles and the one power snapshot.
#pragma warning disable CS8981 // the callers' names are lower-case
global using et = PRIRONOR.Shared.UI.ParchmentUi;
global using sp = PRIRONOR.Shared.UI.ParchmentUi;
global using gx = PRIRONOR.Shared.UI.ParchmentUi;
global using eq = PRIRONOR.Shared.UI.ParchmentPalette;
global using sn = PRIRONOR.Shared.UI.ParchmentPalette;
global using gv = PRIRONOR.Shared.UI.ParchmentPalette;
global using er = PRIRONOR.Shared.UI.ParchmentText;
global using so = PRIRONOR.Shared.UI.ParchmentText;
global using gw = PRIRONOR.Shared.UI.ParchmentText;
global using TextStyle = PRIRONOR.Shared.UI.ParchmentText;
global using PowerSnapshot = PRIRONOR.Shared.Progression.EncounterPower;
