/// <summary>
/// One product/vendor id pair of a device ignore list.
/// </summary>
internal struct PidVid {
    public ushort productId;
    public ushort vendorId;

    public PidVid(ushort productId, ushort vendorId) {
        this.productId = productId;
        this.vendorId = vendorId;
    }
}
