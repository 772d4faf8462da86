/*
 * Keeps a static stack describing what triggered the code now running: a player, a collider plus
 * player, or a sphere given by a position and radius. The Push methods create a scope and put it
 * on the stack. Current reads the top without removing it. Dispose removes that scope wherever it
 * sits, so nested triggers see the innermost scope first. Each pushed scope must be disposed, or
 * it stays on the stack and later readers see it. The stack is shared by all callers and is not
 * synchronized.
 */
using System;
using System.Collections.Generic;
using Agents;
using Player;
using UnityEngine;

namespace AldeTor;

internal sealed class MELDARIAType2003TriggerScope : IDisposable
{
    private static readonly Stack<MELDARIAType2003TriggerScope> Scopes = new();

    /// <summary>
    /// The constructor is private, so every instance is created and pushed by one of the Push
    /// methods.
    /// </summary>
    private MELDARIAType2003TriggerScope(string source, PlayerAgent? player, Collider? collider, Vector3 position, float radius, bool hasRadius)
    {
        Source = source;
        TriggeringPlayer = player;
        Collider = collider;
        Position = position;
        Radius = radius;
        HasRadius = hasRadius;
    }

    internal string Source { get; }

    internal PlayerAgent? TriggeringPlayer { get; }

    internal Collider? Collider { get; }

    internal Vector3 Position { get; }

    internal float Radius { get; }

    internal bool HasRadius { get; }

    internal static MELDARIAType2003TriggerScope? Current => Scopes.Count > 0 ? Scopes.Peek() : null;

    internal static MELDARIAType2003TriggerScope PushPlayer(string source, PlayerAgent? player)
    {
        MELDARIAType2003TriggerScope scope = new(source, player, null, Vector3.zero, 0f, false);
        Scopes.Push(scope);
        return scope;
    }

    internal static MELDARIAType2003TriggerScope PushCollider(string source, PlayerAgent? player, Collider? collider, Vector3 fallbackPosition)
    {
        MELDARIAType2003TriggerScope scope = new(source, player, collider, fallbackPosition, 0f, false);
        Scopes.Push(scope);
        return scope;
    }

    internal static MELDARIAType2003TriggerScope PushRadius(string source, Vector3 position, float radius)
    {
        MELDARIAType2003TriggerScope scope = new(source, null, null, position, radius, true);
        Scopes.Push(scope);
        return scope;
    }

    public void Dispose()
    {
        // In the usual nested case, the scope being disposed is on top and is simply popped.
        if (Scopes.Count > 0 && ReferenceEquals(Scopes.Peek(), this))
        {
            Scopes.Pop();
            return;
        }

        // Example: with stack A,B,C where C is on top, disposing B moves C to temp, pops B, then
        // pushes C back, leaving A,C in order. If this scope is not found, every scope is restored
        // and nothing changes.
        Stack<MELDARIAType2003TriggerScope> temp = new();
        while (Scopes.Count > 0)
        {
            MELDARIAType2003TriggerScope scope = Scopes.Pop();
            if (ReferenceEquals(scope, this))
            {
                break;
            }

            temp.Push(scope);
        }

        while (temp.Count > 0)
        {
            Scopes.Push(temp.Pop());
        }
    }
}
