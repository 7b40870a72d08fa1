/*
 * Groups items by their primary team and drops items that have none. The first overload builds a
 * resolver that goes through the item's user and a team lookup by id. It hands that resolver to
 * the second overload, which does the grouping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public static class PrimaryTeamAggregationExtensions
{
    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(
        this IEnumerable<T> source,
        Func<T, ServerUser> getUser,
        IReadOnlyDictionary<int, Team> teamById)
    {
        return source.GroupByPrimaryTeam(a =>
        {
            var user = getUser(a);
            // A null user, a user without PrimaryTeamId, or an id missing from teamById all give
            // null, so the item is left out.
            return user is { PrimaryTeamId: {} primaryTeamId } ?
                teamById.GetValueOrDefault(primaryTeamId) :
                null;
        });
    }

    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(
        this IEnumerable<T> source,
        Func<T, Team?> getPrimaryTeam)
    {
        return source
            .Select(a => new { Item = a, Team = getPrimaryTeam(a) })
            .Where(a => a.Team != null)
            .GroupBy(a => a.Team!, a => a.Item);
    }
}
