namespace Capture;

/// <summary>端末の名前・OS・ID・モード</summary>
internal sealed record DeviceDescriptor(string Name, string Os, string Id, string Mode);
