// The loader's and the game's part: load the plug-ins, make a level, let a monster come close and go.
using System;
using System.Threading;
using BepInEx.Bootstrap;
using UnityEngine;

Chainloader.Start(typeof(WesleysEnemies.WesleysEnemiesPlugin).Assembly, typeof(GallaZo.Plugin).Assembly);
LevelGenerator.Generate("Level - Manor");

// The plug-in's sounds are made on its own thread in real time, so frames run at about real speed.
void Run(float seconds)
{
    for (float t = 0f; t < seconds; t += 1f / 30f)
    {
        EngineLoop.Step(1f / 30f);
        Thread.Sleep(30);
    }
}

// Long enough for the place to be set and the first sounds to be made.
Run(2f);

// The player stands at (0, 0, 3) looking along +Z; the monster comes from 20 m ahead to 3.5 m and back.
var monster = EnemyDirector.instance.Spawn("Huntsman", new Vector3(0f, 0f, 23f));
void Walk(float from, float to, int steps, float secondsPerStep)
{
    for (int i = 0; i <= steps; i++)
    {
        monster.transform.position = new Vector3(0f, 0f, Mathf.Lerp(from, to, i / (float)steps));
        Run(secondsPerStep);
    }
}
Walk(23f, 6.5f, 33, 0.2f);

// While it stands close and in sight, the lamp over it (at z 5) sputters.
var centre = monster.Enemy.CenterTransform.position;
var lamp = LightManager.instance.propLights.Find(l => Vector3.Distance(l.transform.position, centre) < 3f);
float lowest = lamp.originalIntensity;
for (int i = 0; i < 60; i++)
{
    Run(1f / 30f);
    lowest = Math.Min(lowest, lamp.lightComponent.intensity);
}
Console.WriteLine($"lamp by the monster: dipped to {lowest:0.00} of {lamp.originalIntensity:0.00}");

Walk(6.5f, 30f, 24, 0.2f);
Run(1f);
return 0;
