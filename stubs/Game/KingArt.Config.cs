/*
 * Stand-in for the game's surface types. Organic is another name of Flesh and Vehicle_Flesh of
 * VehicleFlesh. A material's flag is 1 shifted left by its MaterialType value.
 */
using System;

namespace KingArt.Config;

public enum MaterialType
{
    Metal,
    Flesh,
    VehicleFlesh,
    Vehicle_OrangeReddish,
    Organic = Flesh,
    Vehicle_Flesh = VehicleFlesh,
}

[Flags]
public enum MaterialTypeFlag
{
    Metal = 1 << (int)MaterialType.Metal,
    Flesh = 1 << (int)MaterialType.Flesh,
    VehicleFlesh = 1 << (int)MaterialType.VehicleFlesh,
    Vehicle_OrangeReddish = 1 << (int)MaterialType.Vehicle_OrangeReddish,
    Organic = Flesh,
    Vehicle_Flesh = VehicleFlesh,
}
