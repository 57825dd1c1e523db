/*
 * Immutable value of two strings and an angle, compared by value.
 */
namespace App.Styling;

public readonly record struct Transition2(string From, string To, double Angle);
