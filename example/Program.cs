// Loads the plug-in as BepInEx does, starts an empty world on a server with a local player, and
// prints the hammer's pieces.
using System;
using System.IO;
using UnityEngine;

Host.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config"));
Player player = Host.StartWorld(new byte[4], 1001L, "Sigrid");
PlayerLoop.Run(2f);

PieceTable hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
Console.WriteLine("Hammer pieces:");
foreach (GameObject piece in hammer.m_pieces)
    Console.WriteLine($"  {Localization.instance.Localize(piece.GetComponent<Piece>().m_name)} ({piece.name})");
