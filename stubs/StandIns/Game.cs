// Stand-ins for the game's own classes that the plug-in calls: the local player, ships, chests, the
// inventory screen, the menu and the routed RPCs. They hold the game's state; the game stand-in
// (stubs/Game) changes it from typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Ship : MonoBehaviour { }

public class Container : MonoBehaviour { }

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    private float m_attachStopTime;
    private Ship m_standingOnShip;
    private Ship m_controlledShip;

    public Ship GetStandingOnShip() => m_standingOnShip;
    public Ship GetControlledShip() => m_controlledShip;

    // A seated player's transform hangs from the seat.
    public bool IsSitting() => transform.parent != null;

    // Puts the player at a spot: on a ship's deck, at its helm, on a seat, or on foot on nothing.
    // Getting up from the helm or a seat leaves one second of attach-stop time.
    public void MoveTo(Vector3 position, Ship standingOn = null, Ship steering = null, Transform seat = null)
    {
        if (m_controlledShip != null || IsSitting()) m_attachStopTime = Time.time + 1f;
        (m_standingOnShip, m_controlledShip) = (standingOn, steering);
        transform.SetParent(seat);
        transform.position = position;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public RectTransform m_playerGrid;
    private GameObject m_inventoryRoot;
    private Container m_currentContainer;

    private void Awake()
    {
        instance = this;
        m_inventoryRoot = new GameObject("Inventory");
        m_inventoryRoot.AddComponent<RectTransform>().SetParent(transform);
        m_inventoryRoot.SetActive(false);
        m_playerGrid = new GameObject("PlayerGrid").AddComponent<RectTransform>();
        m_playerGrid.SetParent(m_inventoryRoot.transform);
    }

    private void Update()
    {
        if (IsVisible()) UpdateContainer();
    }

    public static bool IsVisible() => instance != null && instance.m_inventoryRoot.activeSelf;

    public bool IsContainerOpen() => m_currentContainer != null;

    // Opens the inventory, beside a chest when one is given.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container = null)
    {
        m_currentContainer = container;
        m_inventoryRoot.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_currentContainer = null;
        m_inventoryRoot.SetActive(false);
    }

    // The game refreshes the open chest's grid here; the stand-in draws nothing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateContainer() { }
}

public class Menu : MonoBehaviour
{
    private static bool m_visible;

    public static bool IsVisible() => m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show() => m_visible = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() => m_visible = false;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private readonly long m_id;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    public ZRoutedRpc(long id)
    {
        m_id = id;
        instance = this;
    }

    public void Register(string name, Action<long> f) => Add(name, (sender, args) => f(sender));

    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, (sender, args) => f(sender, (T)args[0], (U)args[1]));

    private void Add(string name, Action<long, object[]> handler)
    {
        m_functions[name] = handler;
        Console.WriteLine($"[rpc] registered {name}");
    }

    // Target 0L is everybody, this peer included. No other peer runs here, so what is sent is
    // printed and then handled here.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        Console.WriteLine($"[rpc] sent {methodName}({string.Join(", ", parameters.Select(p => Convert.ToString(p, CultureInfo.InvariantCulture)))})");
        if (targetPeerID == 0L || targetPeerID == m_id) HandleRoutedRPC(m_id, methodName, parameters);
    }

    // An RPC that arrives from a peer runs the handler registered under its name.
    public void HandleRoutedRPC(long sender, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName, out Action<long, object[]> handler)) handler(sender, parameters);
    }
}
