/*
 * Six states a package part moves through, from `Unchecked` to `Failed`.
 */
namespace ZentaNex.Blazor.Components.Package;

public enum PackagePartState { Unchecked, Checking, Ready, Warn, Blocked, Failed }
