using System.Collections.ObjectModel;

namespace App.ModelFit;

/// <summary>A read-only list of one item.</summary>
public sealed class SingleItemList<T>(T item) : ReadOnlyCollection<T>(new[] { item });

/// <summary>A read-only list over the items of an array.</summary>
public sealed class ArrayItemList<T>(T[] items) : ReadOnlyCollection<T>(items);
