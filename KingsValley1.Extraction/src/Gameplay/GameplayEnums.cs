/*
 * Gameplay state enums for player life, world-map transition phases, transit actions, trap-wall
 * rule sets and the held tool, whose members have the explicit values 0, 16 and 32.
 */
using KingsValley1.Extraction.Disks;
using Garmetix.MsxGraphics;

namespace KingsValley1.Extraction.Gameplay;

public enum PlayerLifeState { Alive, WaitingForDeathMusic, Wiping, GameOver }
public enum WorldMapPhase { Begin, WipeDeparture, Setup, Showing, BeginArrival, WipeMap, Complete }
public enum TransitAction { None, Bonus, Depart, Arrived }
public enum TrapWallRules { ExpandedDisk, CartridgeFirst, CartridgeRevised }
public enum HeldTool { None = 0, Knife = 16, Pickaxe = 32 }
