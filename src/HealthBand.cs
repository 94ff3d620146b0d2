/*
 * Three health levels, in the order green, yellow and red.
 */
namespace NearbyHealth;

internal enum HealthBand { Green, Yellow, Red }
