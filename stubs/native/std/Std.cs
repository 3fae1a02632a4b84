// Stand-in for the C++ standard library (MSVC STL) types that the translated native code
// names. The code only holds pointers to these (their memory is reached through casts such as
// *(T**)p), so each is an empty struct; the short names are the translator's names for
// template instances (containers, iterators, allocators, error categories).
namespace std
{
    /// <summary>Node kinds of the STL regex parser tree (only the ones the code passes).</summary>
    public enum _Node_type
    {
        _N_none,
        _N_class,
    }

    /// <summary>Flags of an STL regex parser node.</summary>
    [System.Flags]
    public enum _Node_flags
    {
        _Fl_none = 0,
    }

    public unsafe struct _Container_base0 { }
    public unsafe struct _Container_proxy { }
    public unsafe struct _Exact_args_t { }
    public unsafe struct _Generic_error_category { }
    public unsafe struct _Loop_vals_t { }
    public unsafe struct _Node_base { }
    public unsafe struct _System_error_category { }
    public unsafe struct _System_error_message { }
    public unsafe struct aa
    {
        public unsafe struct __l3
        {
            public unsafe struct sh { }
        }
    }

    public unsafe struct aam { }
    public unsafe struct abd { }
    public unsafe struct abg { }
    public unsafe struct abj { }
    public unsafe struct abk { }
    public unsafe struct abl { }
    public unsafe struct abo { }
    public unsafe struct abp { }
    public unsafe struct abr { }
    public unsafe struct abt { }
    public unsafe struct abu { }
    public unsafe struct abw { }
    public unsafe struct abx { }
    public unsafe struct aby { }
    public unsafe struct aca { }
    public unsafe struct acb { }
    public unsafe struct acd { }
    public unsafe struct acj { }
    public unsafe struct ack { }
    public unsafe struct acm { }
    public unsafe struct acn { }
    public unsafe struct acq
    {
        public unsafe struct _Grp_t { }
    }

    public unsafe struct act { }
    public unsafe struct acv { }
    public unsafe struct acx { }
    public unsafe struct acz { }
    public unsafe struct adb { }
    public unsafe struct adc { }
    public unsafe struct ade { }
    public unsafe struct adg { }
    public unsafe struct adi { }
    public unsafe struct adn { }
    public unsafe struct ado { }
    public unsafe struct adp { }
    public unsafe struct adq { }
    public unsafe struct adr { }
    public unsafe struct ads { }
    public unsafe struct adt { }
    public unsafe struct aem { }
    public unsafe struct aen { }
    public unsafe struct aeo { }
    public unsafe struct afv { }
    public unsafe struct afw { }
    public unsafe struct ct { }
    public unsafe struct dk { }
    public unsafe struct dn { }
    public unsafe struct dp { }
    public unsafe struct dq { }
    public unsafe struct dr { }
    public unsafe struct ds { }
    public unsafe struct dy { }
    public unsafe struct error_category { }
    public unsafe struct fh { }
    public unsafe struct fj
    {
        public unsafe struct _Bxty { }
    }

    public unsafe struct fl { }
    public unsafe struct gn { }
    public unsafe struct gq { }
    public unsafe struct gr { }
    public unsafe struct gu { }
    public unsafe struct gw { }
    public unsafe struct gy { }
    public unsafe struct gz { }
    public unsafe struct ha { }
    public unsafe struct hy { }
    public unsafe struct ia { }
    public unsafe struct ih { }
    public unsafe struct ij
    {
        public unsafe struct _Bxty { }
    }

    public unsafe struct ir { }
    public unsafe struct jk { }
    public unsafe struct kh { }
    public unsafe struct kn
    {
        public unsafe struct const_iterator { }
    }

    public unsafe struct ko { }
    public unsafe struct kp { }
    public unsafe struct kq { }
    public unsafe struct kr { }
    public unsafe struct ks { }
    public unsafe struct kt { }
    public unsafe struct ku { }
    public unsafe struct kv { }
    public unsafe struct kw { }
    public unsafe struct kx { }
    public unsafe struct ky { }
    public unsafe struct kz { }
    public unsafe struct la { }
    public unsafe struct lb { }
    public unsafe struct ld { }
    public unsafe struct le { }
    public unsafe struct lf { }
    public unsafe struct lg { }
    public unsafe struct lh { }
    public unsafe struct li { }
    public unsafe struct lj { }
    public unsafe struct lk { }
    public unsafe struct ll { }
    public unsafe struct lm { }
    public unsafe struct lo { }
    public unsafe struct lq { }
    public unsafe struct lr { }
    public unsafe struct lt { }
    public unsafe struct lu { }
    public unsafe struct lv { }
    public unsafe struct lw { }
    public unsafe struct lx { }
    public unsafe struct ma { }
    public unsafe struct mh { }
    public unsafe struct mj { }
    public unsafe struct mm { }
    public unsafe struct mn { }
    public unsafe struct mp { }
    public unsafe struct mq { }
    public unsafe struct mt { }
    public unsafe struct mu { }
    public unsafe struct ne { }
    public unsafe struct nh { }
    public unsafe struct ni { }
    public unsafe struct nk { }
    public unsafe struct nl { }
    public unsafe struct nm { }
    public unsafe struct ph { }
    public unsafe struct pi { }
    public unsafe struct pj { }
    public unsafe struct qk { }
    public unsafe struct qv { }
    public unsafe struct re { }
    public unsafe struct rf { }
    public unsafe struct rg { }
    public unsafe struct ri { }
    public unsafe struct rm { }
    public unsafe struct rr { }
    public unsafe struct rt { }
    public unsafe struct ru { }
    public unsafe struct rv { }
    public unsafe struct rw { }
    public unsafe struct sc { }
    public unsafe struct sd { }
    public unsafe struct se { }
    public unsafe struct sf { }
    public unsafe struct td { }
    public unsafe struct te { }
    public unsafe struct tg { }
    public unsafe struct th { }
    public unsafe struct ti { }
    public unsafe struct tj { }
    public unsafe struct tk { }
    public unsafe struct tl { }
    public unsafe struct tp { }
    public unsafe struct ts { }
    public unsafe struct tt { }
    public unsafe struct ty { }
    public unsafe struct tz { }
    public unsafe struct uj
    {
        public unsafe struct _Clear_guard { }
    }

    public unsafe struct uk { }
    public unsafe struct ul { }
    public unsafe struct um { }
    public unsafe struct un { }
    public unsafe struct uo { }
    public unsafe struct up { }
    public unsafe struct vj { }
    public unsafe struct vk { }
    public unsafe struct xe { }
    public unsafe struct xf { }
    public unsafe struct xg { }
    public unsafe struct xi { }
    public unsafe struct xj { }
    public unsafe struct xk { }
    public unsafe struct xl { }
    public unsafe struct xw { }
    public unsafe struct yb { }
    public unsafe struct yf { }
    public unsafe struct yg { }
    public unsafe struct yi { }
    public unsafe struct yj { }
    public unsafe struct yk { }
    public unsafe struct yo { }
    public unsafe struct yp { }
    public unsafe struct yq { }
    public unsafe struct yr { }
    public unsafe struct ys { }
    public unsafe struct yw { }
    public unsafe struct ze { }
    public unsafe struct zi { }
    public unsafe struct zu { }
    public unsafe struct zv { }
    public unsafe struct zw { }
}
