/*
 * Normalizes package run states by mapping "stop" to "stopped". It then turns them into localized
 * display text, passing unknown states through unchanged.
 */
using System.Text.Json;

namespace NasDesk;

public static class PackageState
{
 public static string Normalize(string state)=>state=="stop"?"stopped":state;
 public static string Read(JsonElement package)=>Normalize(
  Json.Text(Json.Child(package,"additional"),"status"));
 public static string Display(string state)=>Normalize(state) switch
 {
  "running"=>DesktopText.Get("PackageState.Running"),
  "stopped"=>DesktopText.Get("PackageState.Stopped"),
  ""=>DesktopText.Get("PackageState.RunningStateNotReported"),
  _=>state,
 };
}
