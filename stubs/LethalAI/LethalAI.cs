// Stand-in for the LethalAI mod: up to two bots, each with its player body, that print what they are told.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
namespace LethalAI
{
 public static class Bots
 {
  public static int Current;
  internal static readonly List<PlayerControllerB> bodies = new();
  public static void Add(PlayerControllerB body) { bodies.RemoveAll(b => b == null); if (!bodies.Contains(body)) bodies.Add(body); }
 }
 public sealed class NovaBody
 {
  public PlayerControllerB Npc { get; private set; }
  public static NovaBody Find() { Bots.bodies.RemoveAll(b => b == null); return Bots.Current < Bots.bodies.Count ? new NovaBody { Npc = Bots.bodies[Bots.Current] } : null; }
  public static void SendCommand(string command, object argument) => Console.WriteLine("[LethalAI] bot " + Bots.Current + " command: " + command);
 }
 public sealed class AiBot
 {
  int index;
  public static AiBot Get(int index) => new() { index = index };
  public void OnEvent(string text) => Console.WriteLine("[LethalAI] bot " + index + " hears: " + text);
 }
}
