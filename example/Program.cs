// The start: a short console program that plays the host's part. It starts the stand-in game from
// stubs/, loads RavenFlightPlugin the way the mod loader does, lets the game announce its vanilla
// prefabs, places a raven with the hammer and rides it through the player's own inputs.
using System;
using RavenFlight;
using UnityEngine;

internal static class Program
{
    private static void Main()
    {
        GameHost.Start();
        new GameObject("BepInEx_Manager").AddComponent<RavenFlightPlugin>();
        GameHost.AnnounceVanillaPrefabs();

        Player player = GameHost.SpawnPlayer(new Vector3(0f, 0f, 0f));
        GameObject raven = player.PlacePiece(RavenFlightPlugin.RavenPrefabName, new Vector3(0f, 2f, 4f), Quaternion.identity);
        StandIn.StepSeconds(2f);
        Console.WriteLine("Placed " + raven.name + " at " + raven.transform.position);

        RavenPart part = raven.GetComponentInChildren<RavenPart>();
        player.SetHover(part.gameObject);
        Console.WriteLine("Hover: " + part.GetHoverName());
        Console.WriteLine(part.GetHoverText());

        ZInput.PressButton("Use");
        StandIn.Step();
        Console.WriteLine("Seated: " + player.IsAttached() + ", seat " + RavenMount.Local?.LocalSeat);

        player.SetLookDir(Vector3.forward);
        ZInput.SetButton("Forward", true);
        ZInput.SetButton("Jump", true);
        for (int second = 1; second <= 4; second++)
        {
            StandIn.StepSeconds(1f);
            Console.WriteLine("t=" + second + "s position " + raven.transform.position + " HUD: " +
                              StandIn.Labels.Find(label => label.Contains("Speed")));
        }
        ZInput.SetButton("Forward", false);
        ZInput.SetButton("Jump", false);
        StandIn.Step();

        // High up the first Use only warns; the second within 2.5 s lets go.
        for (int press = 1; press <= 2 && player.IsAttached(); press++)
        {
            int shown = MessageHud.instance.Shown.Count;
            ZInput.PressButton("Use");
            StandIn.Step();
            Console.WriteLine("Use " + press + ": " + string.Join(" ", MessageHud.instance.Shown.GetRange(shown, MessageHud.instance.Shown.Count - shown)));
        }
        Console.WriteLine("Let go: " + !player.IsAttached() + ", player at " + player.transform.position);
    }
}
