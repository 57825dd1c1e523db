namespace App.Layout;

/// <summary>エンコードのビットレートと短辺の上限（null なら縮小しない）。</summary>
public sealed record EncodeSettings(int VideoKbps, int AudioKbps, int? MaxShortSide);
