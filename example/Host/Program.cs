// The start: does the host's part and no more. It starts the stand-in game with one scene and the
// local player, lets the stand-in chainloader start both plug-ins from the mod's assembly, lets
// SideLoader load its packs and resume gameplay, runs the frame loop for a few seconds of game
// time, then unloads the plug-ins. Everything the mod logs goes to standard output.
using BepInEx.Bootstrap;
using SideLoader;
using UnityEngine;

GameWorld.Start("MainMenu");
Chainloader.Start(typeof(RunicBarrier.RunicBarrierPlugin).Assembly);
SL.LoadPacks();
GameWorld.LoadScene("Town");
GameWorld.SpawnCharacter("Player", Vector3.zero, true, false);
FrameLoop.Run(5f);
Chainloader.Unload();
