// The host's part: loads the plug-in as the loader does, spawns the boss at the origin with its
// target at (X, Y, Z), and runs about six seconds of fixed frames, printing each state that one of
// the boss's machines enters.
using System;
using System.Globalization;
using BepInEx.Bootstrap;
using ElvoNia;
using EntityStates;
using RoR2;
using UnityEngine;

if (args.Length != 3)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- X Y Z   (the target's position, in metres)");
    return 1;
}
float Coordinate(int i) => float.Parse(args[i], CultureInfo.InvariantCulture);
var targetPosition = new Vector3(Coordinate(0), Coordinate(1), Coordinate(2));

Chainloader.LoadPlugins(typeof(ElvoNiaPlugin).Assembly);
CharacterBody boss = BrotherSpawner.Spawn(targetPosition);
var direction = boss.GetComponent<CharacterDirection>();
Console.WriteLine("Boss " + boss.name + " at " + boss.corePosition + ", target at " + targetPosition);
EntityStateMachine.stateEntered = machine => Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
    "{0,5:F2}s  {1,-6} {2,-22} forward {3}  position {4}", Time.time, machine.customName,
    machine.state.GetType().Name, direction.forward, boss.corePosition));

var skills = boss.GetComponent<SkillLocator>();
for (int frame = 0; frame < 300; frame++)
{
    float height = boss.corePosition.y;
    EngineLoop.Step();
    if (boss.corePosition.y > height)
    {
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0,5:F2}s  {1,-6} {2,-22} position {3}",
            Time.time, "Body", "(jumps)", boss.corePosition));
    }
    // Like the game's AI: once the weapon is free, try the secondary, then the primary.
    if (skills.primary.stateMachine.state is Idle && !skills.secondary.ExecuteIfReady())
    {
        skills.primary.ExecuteIfReady();
    }
}
return 0;
