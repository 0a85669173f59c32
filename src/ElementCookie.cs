/*
 * Wraps a 32-bit unsigned cookie that can be built from a uint or a native pointer, compares by
 * that number alone, and converts implicitly to and from uint.
 */
using System;

internal struct ElementCookie
{
    private uint cookie;

    public uint Value
    {
        get
        { return this.cookie; }
    }

    public ElementCookie(uint cookieUInt)
    {
        this.cookie = cookieUInt;
    }

    /// <summary>
    /// A zero pointer yields cookie 0.
    /// </summary>
    public ElementCookie(IntPtr cookie_ptr)
    {
        if (cookie_ptr == IntPtr.Zero)
        {
            this.cookie = 0;
        }
        else
        {
            // In a 64-bit process, ToInt32 throws OverflowException when the pointer value lies
            // outside the Int32 range.
            this.cookie = (uint) cookie_ptr.ToInt32();
        }
    }

    public override string ToString()
    {
        return this.cookie.ToString();
    }

    public override bool Equals(object obj)
    {
        if (!(obj is ElementCookie))
        {
            return false;
        }
        return (this.cookie == ((ElementCookie) obj).cookie);
    }

    public override int GetHashCode()
    {
        return this.cookie.GetHashCode();
    }

    /// <summary>
    /// Agrees with Equals, since both compare only the stored number.
    /// </summary>
    public static bool operator ==(ElementCookie a, ElementCookie b)
    {
        return (a.cookie == b.cookie);
    }

    public static bool operator !=(ElementCookie a, ElementCookie b)
    {
        return !(a == b);
    }

    public static implicit operator uint(ElementCookie cookie)
    {
        return cookie.cookie;
    }

    public static implicit operator ElementCookie(uint cookie)
    {
        return new ElementCookie(cookie);
    }
}
