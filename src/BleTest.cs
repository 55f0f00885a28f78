/*
 * Passes on, to any subscriber, the first cadence value that handlepluginscript gets after each
 * subscription.
 */
using System;

public class BleTest
{
    public static event Action firstvalretrieved;

    public static void raisefirstvalretrieved()
    {
        firstvalretrieved?.Invoke();
    }
}
