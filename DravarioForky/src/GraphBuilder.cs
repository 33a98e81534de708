using System;
using System.Collections.Generic;
using System.Linq;

namespace Dravario.Forky;

public sealed class GraphBuilder
{
    private readonly List<Bot> _bots = [];
    private readonly HashSet<Bot> _seen = [];

    public GraphBuilder Add(params Bot[] bots)
    {
        foreach (var bot in bots)
        {
            ArgumentNullException.ThrowIfNull(bot);
            // Adding the same bot again is ignored and keeps its first position.
            if (_seen.Add(bot)) _bots.Add(bot);
        }
        return this;
    }

    public GraphBuilder Add(IEnumerable<Bot> bots)
    {
        foreach (var bot in bots) Add(bot);
        return this;
    }

    public ExecutableGraph Build()
    {
        var errors = new List<string>();
        var count = _bots.Count;
        var indexOf = new Dictionary<Bot, int>(count);
        for (var i = 0; i < count; i++) indexOf[_bots[i]] = i;

        // preds/succs are the dedup'd predecessor/successor sets per bot
        // (unsorted at this stage); final successor arrays are sorted ascending.
        var preds = new HashSet<int>[count];
        var succs = new HashSet<int>[count];
        for (var i = 0; i < count; i++)
        {
            preds[i] = [];
            succs[i] = [];
        }

        for (var i = 0; i < count; i++)
        {
            var bot = _bots[i];
            foreach (var input in bot.Inputs)
            {
                if (!input.IsBound)
                {
                    errors.Add($"{bot.Name}.{input.Name} is not bound");
                    continue;
                }
                // A source that is not an output port adds no edge, so that bot has no predecessor
                // through this input.
                if (input.Source is not IOutputPort upstream) continue;
                if (!indexOf.TryGetValue(upstream.Owner, out var u))
                {
                    errors.Add($"{bot.Name}.{input.Name} is bound to an output of {upstream.Owner.Name}, which is not in the graph");
                    continue;
                }
                // HashSets dedupe, so two inputs bound to the same upstream bot make one edge and
                // count one predecessor.
                preds[i].Add(u);
                succs[u].Add(i);
            }
        }

        // Kahn's algorithm — equal-indegree nodes are consumed in ascending-index
        // order because we seed the queue in that order and FIFO-dequeue.
        var indegree = new int[count];
        var ready = new Queue<int>();
        for (var i = 0; i < count; i++)
        {
            indegree[i] = preds[i].Count;
            if (indegree[i] == 0) ready.Enqueue(i);
        }
        var order = new List<int>(count);
        while (ready.Count > 0)
        {
            var i = ready.Dequeue();
            order.Add(i);
            foreach (var s in succs[i])
                if (--indegree[s] == 0) ready.Enqueue(s);
        }

        // Bots left out of order sit on a cycle or downstream of one; only a single cycle is
        // named.
        if (order.Count != count)
            errors.Add($"cycle: {string.Join(" → ", CycleNames(indegree, preds))}");

        // All unbound, missing-owner and cycle errors are collected before throwing; nothing is
        // built on error.
        if (errors.Count > 0)
            throw new GraphValidationException(errors);

        var sortedBots = new Bot[count];
        var newIx = new int[count];
        for (var k = 0; k < count; k++)
        {
            sortedBots[k] = _bots[order[k]];
            // newIx maps builder index to topological position, e.g. order [2,0,1] gives
            // newIx[2]=0, newIx[0]=1, newIx[1]=2.
            newIx[order[k]] = k;
        }

        var sortedSuccs = new int[count][];
        var sortedPredCount = new int[count];
        for (var k = 0; k < count; k++)
        {
            var old = order[k];
            sortedSuccs[k] = succs[old].Select(s => newIx[s]).Order().ToArray();
            // Predecessor counts stay per bot and do not depend on the renumbering.
            sortedPredCount[k] = preds[old].Count;
        }

        var edges = new List<(Bot, Bot)>();
        for (var u = 0; u < count; u++)
            foreach (var s in sortedSuccs[u])
                edges.Add((sortedBots[u], sortedBots[s]));

        return new ExecutableGraph(sortedBots, sortedSuccs, sortedPredCount, [.. edges]);
    }

    // Graph cycle members all have indegree ≥ 1 after Kahn, and every node whose
    // indegree reaches 0 has been emitted into order. Walking predecessors from
    // any remaining node must therefore stay inside the cyclic core indefinitely,
    // and the first repeated visit marks the entry into the cycle. Trim that
    // lead-in and close the loop by repeating the starting node.
    private IEnumerable<string> CycleNames(int[] indegree, HashSet<int>[] preds)
    {
        // Any remaining bot works as a start because every such bot has a predecessor that is also
        // remaining.
        var n = Array.FindIndex(indegree, d => d > 0);
        var path = new List<int>();
        var seenAt = new Dictionary<int, int>();
        while (seenAt.TryAdd(n, path.Count))
        {
            path.Add(n);
            // After Kahn a remaining bot always has a remaining predecessor, so First never
            // throws.
            n = preds[n].First(p => indegree[p] > 0);
        }
        var cycle = path.GetRange(seenAt[n], path.Count - seenAt[n]);
        cycle.Add(n);
        // The walk follows predecessors, so reversing gives upstream-to-downstream order, e.g.
        // path A,B,C back to A yields A → C → B → A.
        cycle.Reverse();
        return cycle.Select(i => _bots[i].Name);
    }
}
