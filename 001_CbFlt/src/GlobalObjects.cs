/*
 * Exposes DateTime.MinValue as the shared static field NullDateTime.
 */
using System;

internal class GlobalObjects
{
    public GlobalObjects() { }
    public static DateTime NullDateTime = DateTime.MinValue;
}
