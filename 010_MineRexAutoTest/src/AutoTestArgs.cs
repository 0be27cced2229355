/*
 * Turns the command-line token list into an immutable set of auto-test options: role, connect
 * address, game filter and vehicle flag. Parse scans every token left to right and compares keys
 * case-insensitively, and Includes then uses the parsed game list to decide whether an activity
 * runs. A value token is never skipped, so it is also checked as a key in its own right.
 */
using System;
using System.Collections.Generic;

namespace MineRex.AutoTest
{

/// <summary>
/// 실행 인자 파싱 (`-autotest host|client|none`, `-autotest-address <addr>`,
/// `-autotest-games <id,id,...>`, `-autotest-vehicle`).
/// 순수 로직(I/O 없음) → 네트워크·설치본 없이 단위 테스트.
/// </summary>
public sealed class AutoTestArgs
{
    public const string RoleKey = "-autotest";
    public const string AddressKey = "-autotest-address";
    public const string GamesKey = "-autotest-games";
    public const string VehicleRideKey = "-autotest-vehicle";
    public const string DefaultAddress = "127.0.0.1";

    private AutoTestArgs(AutoTestRole role, string address, IReadOnlyList<string> games, bool vehicleRide)
    {
        Role = role;
        Address = address;
        Games = games;
        VehicleRide = vehicleRide;
    }

    public AutoTestRole Role { get; }

    public string Address { get; }

    /// <summary>빈 목록 = 모든 게임(생략 시).</summary>
    public IReadOnlyList<string> Games { get; }

    /// <summary>`-autotest-vehicle` 인자가 주어졌는지.</summary>
    public bool VehicleRide { get; }

    /// <summary>
    /// An empty list admits every activity. Otherwise the match ignores case, so Games ["Mine"]
    /// includes "mine".
    /// </summary>
    public bool Includes(string activityId)
    {
        if (Games.Count == 0)
        {
            return true;
        }

        foreach (string id in Games)
        {
            if (string.Equals(id, activityId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static AutoTestArgs Parse(IReadOnlyList<string>? args)
    {
        AutoTestRole role = AutoTestRole.None;
        string address = DefaultAddress;
        List<string> games = new();
        bool vehicleRide = false;
        for (int i = 0; args != null && i < args.Count; i++)
        {
            string key = args[i];
            // For the last token this is null, so a trailing key has no value.
            string? next = i + 1 < args.Count ? args[i + 1] : null;
            if (string.Equals(key, VehicleRideKey, StringComparison.OrdinalIgnoreCase))
            {
                vehicleRide = true;
            }
            else if (string.Equals(key, RoleKey, StringComparison.OrdinalIgnoreCase))
            {
                // A missing or unknown value sets the role to None. That overrides an earlier
                // "-autotest host".
                role = string.Equals(next, "host", StringComparison.OrdinalIgnoreCase) ? AutoTestRole.Host
                    : string.Equals(next, "client", StringComparison.OrdinalIgnoreCase) ? AutoTestRole.Client
                    : AutoTestRole.None;
            }
            else if (string.Equals(key, AddressKey, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(next))
            {
                // A blank or missing address keeps the earlier value.
                address = next!.Trim();
            }
            else if (string.Equals(key, GamesKey, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(next))
            {
                // Each occurrence of the key appends to the list. For example, "a,,b " adds "a"
                // and "b".
                foreach (string id in next!.Split(','))
                {
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        games.Add(id.Trim());
                    }
                }
            }
        }

        return new AutoTestArgs(role, address, games, vehicleRide);
    }
}
}
