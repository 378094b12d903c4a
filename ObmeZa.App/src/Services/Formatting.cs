/*
 * Turns tunnel statistics, timestamps, endpoints and states into short German display strings,
 * formatting every number with the de-DE culture so decimals use a comma. The methods are
 * stateless and independent, apart from Transfer reusing Bytes. Missing values map to fixed
 * placeholders: "—", an empty string, or the given fallback.
 */
using System;
using System.Globalization;
using System.Linq;
using ObmeZa.Shared;

namespace ObmeZa.App.Services;

public static class Formatting
{
   private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");
   private static readonly string[] Units = ["B", "KB", "MB", "GB", "TB", "PB"];

   /// <summary>
   /// Divides by 1024 until the amount is below 1024 or the unit reaches PB. Example: 1536 → "1,5
   /// KB", 150000 → 146.48 → "146 KB", 500 → "500 B". Zero and negative values give "0 B".
   /// </summary>
   public static string Bytes(long value)
   {
      if (value <= 0)
         return "0 B";

      double amount = value;
      var unit = 0;
      while (amount >= 1024d && unit < Units.Length - 1)
      {
         amount /= 1024d;
         unit++;
      }

      // Plain bytes have no decimals. Larger units show one decimal below 100 and none from 100
      // upwards.
      var number = unit == 0 ? amount.ToString("0", German) : amount.ToString(amount >= 100d ? "0" : "0.0", German);
      return number + " " + Units[unit];
   }

   public static string Age(DateTimeOffset? timestamp)
   {
      if (timestamp is null || timestamp.Value == default(DateTimeOffset))
         return "noch kein Handshake";

      // Future timestamps clamp to zero and read as "gerade eben". Example: 3700 s → 1 h 1 min →
      // "vor 1 h 1 min".
      var elapsed = DateTimeOffset.Now - timestamp.Value;
      if (elapsed < TimeSpan.Zero)
         elapsed = TimeSpan.Zero;

      if (elapsed.TotalSeconds < 5)
         return "gerade eben";
      if (elapsed.TotalSeconds < 60)
         return "vor " + ((int)elapsed.TotalSeconds).ToString(German) + " s";
      if (elapsed.TotalMinutes < 60)
         return "vor " + ((int)elapsed.TotalMinutes).ToString(German) + " min";
      if (elapsed.TotalHours < 24)
      {
         var hours = (int)elapsed.TotalHours;
         // Minutes is only the minute component, not total minutes, so 2 h 0 min prints as "vor 2
         // h".
         var minutes = elapsed.Minutes;
         return minutes == 0 ? "vor " + hours.ToString(German) + " h" : "vor " + hours.ToString(German) + " h " + minutes.ToString(German) + " min";
      }

      return "vor " + ((int)elapsed.TotalDays).ToString(German) + " Tagen";
   }

   public static string Duration(DateTimeOffset? since)
   {
      if (since is null || since.Value == default(DateTimeOffset))
         return string.Empty;

      var elapsed = DateTimeOffset.Now - since.Value;
      if (elapsed < TimeSpan.Zero)
         elapsed = TimeSpan.Zero;
      // Hours come from TotalHours and are not capped at 24, so 26 h 5 min 3 s prints as
      // "26:05:03".
      var hours = (int)elapsed.TotalHours;
      return hours.ToString("00", German) + ":" + elapsed.Minutes.ToString("00", German) + ":" + elapsed.Seconds.ToString("00", German);
   }

   public static string Latency(int? milliseconds)
   {
      // Negative latencies are shown as empty, the same as a missing value.
      return milliseconds is null or < 0 ? string.Empty : milliseconds.Value.ToString(German) + " ms";
   }

   public static string Transfer(long rxBytes, long txBytes)
   {
      return "↓ " + Bytes(rxBytes) + "\u2003↑ " + Bytes(txBytes);
   }

   /// <summary>Host part of an endpoint such as <c>vpn.example</c> or <c>203.0.113.7</c>.</summary>
   public static string Host(string endpoint)
   {
      if (string.IsNullOrWhiteSpace(endpoint))
         return string.Empty;

      var value = endpoint.Trim();
      if (value.StartsWith('['))
      {
         // Bracketed IPv6 literal: [2001:db8::1]:51820
         var close = value.IndexOf(']');
         // close > 1 rejects "[]". A value with no closing bracket is returned unchanged.
         return close > 1 ? value.Substring(1, close - 1) : value;
      }

      var colon = value.LastIndexOf(':');
      // The port is stripped only when there is exactly one colon followed by digits alone.
      // "vpn.example:51820" gives "vpn.example", while a bare IPv6 literal such as "2001:db8::1"
      // is returned unchanged.
      if (colon > 0 && colon == value.IndexOf(':') && colon < value.Length - 1 && value.Substring(colon + 1).All(char.IsDigit))
         return value.Substring(0, colon);
      return value;
   }

   public static string State(TunnelState state)
   {
      return state switch
      {
         TunnelState.Running => "Verbunden",
         TunnelState.Starting => "Verbindet …",
         TunnelState.Stopping => "Trennt …",
         TunnelState.Stopped => "Getrennt",
         TunnelState.Failed => "Fehler",
         _ => "Unbekannt"
      };
   }

   /// <summary>State qualifier for an inline status line such as “Eintrag 'x' ist aktuell verbunden.”.</summary>
   public static string StateInline(TunnelState state)
   {
      return state switch
      {
         TunnelState.Running => "verbunden",
         TunnelState.Starting => "verbindet …",
         TunnelState.Stopping => "trennt …",
         TunnelState.Stopped => "getrennt",
         TunnelState.Failed => "Fehler",
         _ => "unbekannt"
      };
   }

   public static string LogTime(DateTimeOffset timestamp)
   {
      // Converted to local time before formatting, so entries show the machine's clock.
      return timestamp.ToLocalTime().ToString("HH:mm:ss", German);
   }

   public static string List(System.Collections.Generic.IEnumerable<string>? values)
   {
      if (values is null)
         return "—";
      // Blank entries are skipped. If nothing remains, the result is "—" rather than an empty
      // string.
      var joined = string.Join(", ", values.Where(v => !string.IsNullOrWhiteSpace(v)));
      return string.IsNullOrEmpty(joined) ? "—" : joined;
   }

   public static string Optional(string? value)
   {
      return string.IsNullOrWhiteSpace(value) ? "—" : value;
   }

   public static string OptionalNumber(int? value, string fallback = "automatisch")
   {
      return value is null ? fallback : value.Value.ToString(German);
   }
}
