// The start: the loader's part and the game's start-up (Start.Run), then the Hexes the item catalog holds.
using System;
using System.Linq;
using RoR2;
using RoR2.ContentManagement;

Start.Run();
Console.WriteLine("Hexes in the item catalog: " +
    string.Join(", ", ContentManager._itemDefs.Where(def => def && def.tier == ItemTier.Hex).Select(def => def.name)));
