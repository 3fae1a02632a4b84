namespace DD.Resources.Strings
{
    /// <summary>
    ///   The header of the strongly-typed resource class over Default.aspx.resx, and the keys that
    ///   the code uses below the ones Default_aspx.Designer.cs declares.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public partial class Default_aspx
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Default_aspx()
        {
        }

        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("DD.Resources.Strings.Default.aspx", typeof(Default_aspx).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        public static string msg0019
        {
            get
            {
                return ResourceManager.GetString("msg0019", resourceCulture);
            }
        }

        public static string msg0045
        {
            get
            {
                return ResourceManager.GetString("msg0045", resourceCulture);
            }
        }

        public static string msg0046
        {
            get
            {
                return ResourceManager.GetString("msg0046", resourceCulture);
            }
        }

        public static string msg0047
        {
            get
            {
                return ResourceManager.GetString("msg0047", resourceCulture);
            }
        }

        public static string msg0048
        {
            get
            {
                return ResourceManager.GetString("msg0048", resourceCulture);
            }
        }

        public static string msg0049
        {
            get
            {
                return ResourceManager.GetString("msg0049", resourceCulture);
            }
        }

        public static string msg0051
        {
            get
            {
                return ResourceManager.GetString("msg0051", resourceCulture);
            }
        }

        public static string msg0052
        {
            get
            {
                return ResourceManager.GetString("msg0052", resourceCulture);
            }
        }

        public static string msg0055
        {
            get
            {
                return ResourceManager.GetString("msg0055", resourceCulture);
            }
        }

        public static string msg0056
        {
            get
            {
                return ResourceManager.GetString("msg0056", resourceCulture);
            }
        }

        public static string msg0058
        {
            get
            {
                return ResourceManager.GetString("msg0058", resourceCulture);
            }
        }

        public static string msg0059
        {
            get
            {
                return ResourceManager.GetString("msg0059", resourceCulture);
            }
        }

        public static string msg0067
        {
            get
            {
                return ResourceManager.GetString("msg0067", resourceCulture);
            }
        }

        public static string msg0076
        {
            get
            {
                return ResourceManager.GetString("msg0076", resourceCulture);
            }
        }

        public static string msg0079
        {
            get
            {
                return ResourceManager.GetString("msg0079", resourceCulture);
            }
        }

        public static string msg0081
        {
            get
            {
                return ResourceManager.GetString("msg0081", resourceCulture);
            }
        }

        public static string msg0089
        {
            get
            {
                return ResourceManager.GetString("msg0089", resourceCulture);
            }
        }

        public static string msg0110
        {
            get
            {
                return ResourceManager.GetString("msg0110", resourceCulture);
            }
        }

        public static string msg0150
        {
            get
            {
                return ResourceManager.GetString("msg0150", resourceCulture);
            }
        }

        public static string msg0152
        {
            get
            {
                return ResourceManager.GetString("msg0152", resourceCulture);
            }
        }

        public static string msg0157
        {
            get
            {
                return ResourceManager.GetString("msg0157", resourceCulture);
            }
        }

        public static string msg0238
        {
            get
            {
                return ResourceManager.GetString("msg0238", resourceCulture);
            }
        }

        public static string msg0258
        {
            get
            {
                return ResourceManager.GetString("msg0258", resourceCulture);
            }
        }

        public static string msg0262
        {
            get
            {
                return ResourceManager.GetString("msg0262", resourceCulture);
            }
        }

        public static string msg0309
        {
            get
            {
                return ResourceManager.GetString("msg0309", resourceCulture);
            }
        }

        public static string msg0333
        {
            get
            {
                return ResourceManager.GetString("msg0333", resourceCulture);
            }
        }

        public static string msg0340
        {
            get
            {
                return ResourceManager.GetString("msg0340", resourceCulture);
            }
        }

        public static string msg0342
        {
            get
            {
                return ResourceManager.GetString("msg0342", resourceCulture);
            }
        }

        public static string msg0347
        {
            get
            {
                return ResourceManager.GetString("msg0347", resourceCulture);
            }
        }

        public static string msg0359
        {
            get
            {
                return ResourceManager.GetString("msg0359", resourceCulture);
            }
        }

        public static string msg0369
        {
            get
            {
                return ResourceManager.GetString("msg0369", resourceCulture);
            }
        }

        public static string msg0419
        {
            get
            {
                return ResourceManager.GetString("msg0419", resourceCulture);
            }
        }

        public static string msg0420
        {
            get
            {
                return ResourceManager.GetString("msg0420", resourceCulture);
            }
        }

        public static string msg0452
        {
            get
            {
                return ResourceManager.GetString("msg0452", resourceCulture);
            }
        }

        public static string msg0453
        {
            get
            {
                return ResourceManager.GetString("msg0453", resourceCulture);
            }
        }

        public static string msg0454
        {
            get
            {
                return ResourceManager.GetString("msg0454", resourceCulture);
            }
        }

        public static string msg0464
        {
            get
            {
                return ResourceManager.GetString("msg0464", resourceCulture);
            }
        }

        public static string msg0546
        {
            get
            {
                return ResourceManager.GetString("msg0546", resourceCulture);
            }
        }

        public static string msg0547
        {
            get
            {
                return ResourceManager.GetString("msg0547", resourceCulture);
            }
        }

        public static string msg0575
        {
            get
            {
                return ResourceManager.GetString("msg0575", resourceCulture);
            }
        }

        public static string msg0576
        {
            get
            {
                return ResourceManager.GetString("msg0576", resourceCulture);
            }
        }

        public static string msg0589
        {
            get
            {
                return ResourceManager.GetString("msg0589", resourceCulture);
            }
        }

        public static string msg0598
        {
            get
            {
                return ResourceManager.GetString("msg0598", resourceCulture);
            }
        }

        public static string msg0601
        {
            get
            {
                return ResourceManager.GetString("msg0601", resourceCulture);
            }
        }

        public static string msg0630
        {
            get
            {
                return ResourceManager.GetString("msg0630", resourceCulture);
            }
        }

        public static string msg0631
        {
            get
            {
                return ResourceManager.GetString("msg0631", resourceCulture);
            }
        }

        public static string msg0634
        {
            get
            {
                return ResourceManager.GetString("msg0634", resourceCulture);
            }
        }

        public static string msg0635
        {
            get
            {
                return ResourceManager.GetString("msg0635", resourceCulture);
            }
        }

        public static string msg0641
        {
            get
            {
                return ResourceManager.GetString("msg0641", resourceCulture);
            }
        }

        public static string msg0660
        {
            get
            {
                return ResourceManager.GetString("msg0660", resourceCulture);
            }
        }

        public static string msg0681
        {
            get
            {
                return ResourceManager.GetString("msg0681", resourceCulture);
            }
        }

        public static string msg0682
        {
            get
            {
                return ResourceManager.GetString("msg0682", resourceCulture);
            }
        }

        public static string msg0683
        {
            get
            {
                return ResourceManager.GetString("msg0683", resourceCulture);
            }
        }

        public static string msg0684
        {
            get
            {
                return ResourceManager.GetString("msg0684", resourceCulture);
            }
        }

        public static string msg0731
        {
            get
            {
                return ResourceManager.GetString("msg0731", resourceCulture);
            }
        }

        public static string msg0798
        {
            get
            {
                return ResourceManager.GetString("msg0798", resourceCulture);
            }
        }

        public static string msg0799
        {
            get
            {
                return ResourceManager.GetString("msg0799", resourceCulture);
            }
        }

        public static string msg0831
        {
            get
            {
                return ResourceManager.GetString("msg0831", resourceCulture);
            }
        }

        public static string msg0832
        {
            get
            {
                return ResourceManager.GetString("msg0832", resourceCulture);
            }
        }

        public static string msg0833
        {
            get
            {
                return ResourceManager.GetString("msg0833", resourceCulture);
            }
        }

        public static string msg0839
        {
            get
            {
                return ResourceManager.GetString("msg0839", resourceCulture);
            }
        }

        public static string msg0849
        {
            get
            {
                return ResourceManager.GetString("msg0849", resourceCulture);
            }
        }

        public static string msg0850
        {
            get
            {
                return ResourceManager.GetString("msg0850", resourceCulture);
            }
        }

        public static string msg0862
        {
            get
            {
                return ResourceManager.GetString("msg0862", resourceCulture);
            }
        }

        public static string msg0863
        {
            get
            {
                return ResourceManager.GetString("msg0863", resourceCulture);
            }
        }

        public static string msg0864
        {
            get
            {
                return ResourceManager.GetString("msg0864", resourceCulture);
            }
        }

        public static string msg0865
        {
            get
            {
                return ResourceManager.GetString("msg0865", resourceCulture);
            }
        }

        public static string msg0867
        {
            get
            {
                return ResourceManager.GetString("msg0867", resourceCulture);
            }
        }

        public static string msg0868
        {
            get
            {
                return ResourceManager.GetString("msg0868", resourceCulture);
            }
        }

        public static string msg0884
        {
            get
            {
                return ResourceManager.GetString("msg0884", resourceCulture);
            }
        }

        public static string msg0903
        {
            get
            {
                return ResourceManager.GetString("msg0903", resourceCulture);
            }
        }

        public static string msg0917
        {
            get
            {
                return ResourceManager.GetString("msg0917", resourceCulture);
            }
        }

        public static string msg0919
        {
            get
            {
                return ResourceManager.GetString("msg0919", resourceCulture);
            }
        }

        public static string msg0925
        {
            get
            {
                return ResourceManager.GetString("msg0925", resourceCulture);
            }
        }

        public static string msg0968
        {
            get
            {
                return ResourceManager.GetString("msg0968", resourceCulture);
            }
        }

        public static string msg0970
        {
            get
            {
                return ResourceManager.GetString("msg0970", resourceCulture);
            }
        }

        public static string msg0971
        {
            get
            {
                return ResourceManager.GetString("msg0971", resourceCulture);
            }
        }

        public static string msg0974
        {
            get
            {
                return ResourceManager.GetString("msg0974", resourceCulture);
            }
        }

        public static string msg0976
        {
            get
            {
                return ResourceManager.GetString("msg0976", resourceCulture);
            }
        }

        public static string msg0977
        {
            get
            {
                return ResourceManager.GetString("msg0977", resourceCulture);
            }
        }

        public static string msg0978
        {
            get
            {
                return ResourceManager.GetString("msg0978", resourceCulture);
            }
        }

        public static string msg0980
        {
            get
            {
                return ResourceManager.GetString("msg0980", resourceCulture);
            }
        }

        public static string msg0981
        {
            get
            {
                return ResourceManager.GetString("msg0981", resourceCulture);
            }
        }

        public static string msg0993
        {
            get
            {
                return ResourceManager.GetString("msg0993", resourceCulture);
            }
        }

        public static string msg0995
        {
            get
            {
                return ResourceManager.GetString("msg0995", resourceCulture);
            }
        }

        public static string msg1103
        {
            get
            {
                return ResourceManager.GetString("msg1103", resourceCulture);
            }
        }

        public static string msg2007
        {
            get
            {
                return ResourceManager.GetString("msg2007", resourceCulture);
            }
        }

        public static string msg2040
        {
            get
            {
                return ResourceManager.GetString("msg2040", resourceCulture);
            }
        }

        public static string msg2041
        {
            get
            {
                return ResourceManager.GetString("msg2041", resourceCulture);
            }
        }

        public static string msg2070
        {
            get
            {
                return ResourceManager.GetString("msg2070", resourceCulture);
            }
        }

        public static string msg2071
        {
            get
            {
                return ResourceManager.GetString("msg2071", resourceCulture);
            }
        }

        public static string msg2080
        {
            get
            {
                return ResourceManager.GetString("msg2080", resourceCulture);
            }
        }

        public static string msg2081
        {
            get
            {
                return ResourceManager.GetString("msg2081", resourceCulture);
            }
        }

        public static string msg2086
        {
            get
            {
                return ResourceManager.GetString("msg2086", resourceCulture);
            }
        }

        public static string msg2087
        {
            get
            {
                return ResourceManager.GetString("msg2087", resourceCulture);
            }
        }

        public static string msg2088
        {
            get
            {
                return ResourceManager.GetString("msg2088", resourceCulture);
            }
        }

        public static string msg2095
        {
            get
            {
                return ResourceManager.GetString("msg2095", resourceCulture);
            }
        }

        public static string msg2180
        {
            get
            {
                return ResourceManager.GetString("msg2180", resourceCulture);
            }
        }

        public static string msg2202
        {
            get
            {
                return ResourceManager.GetString("msg2202", resourceCulture);
            }
        }

        public static string msg2213
        {
            get
            {
                return ResourceManager.GetString("msg2213", resourceCulture);
            }
        }

        public static string msg2257
        {
            get
            {
                return ResourceManager.GetString("msg2257", resourceCulture);
            }
        }

        public static string msg2276
        {
            get
            {
                return ResourceManager.GetString("msg2276", resourceCulture);
            }
        }

        public static string msg2282
        {
            get
            {
                return ResourceManager.GetString("msg2282", resourceCulture);
            }
        }

        public static string msg2336
        {
            get
            {
                return ResourceManager.GetString("msg2336", resourceCulture);
            }
        }

        public static string msg2347
        {
            get
            {
                return ResourceManager.GetString("msg2347", resourceCulture);
            }
        }

        public static string msg2348
        {
            get
            {
                return ResourceManager.GetString("msg2348", resourceCulture);
            }
        }

        public static string msg2350
        {
            get
            {
                return ResourceManager.GetString("msg2350", resourceCulture);
            }
        }

        public static string msg2489
        {
            get
            {
                return ResourceManager.GetString("msg2489", resourceCulture);
            }
        }

        public static string msg2490
        {
            get
            {
                return ResourceManager.GetString("msg2490", resourceCulture);
            }
        }

        public static string msg2491
        {
            get
            {
                return ResourceManager.GetString("msg2491", resourceCulture);
            }
        }

        public static string msg2492
        {
            get
            {
                return ResourceManager.GetString("msg2492", resourceCulture);
            }
        }

        public static string msg2561
        {
            get
            {
                return ResourceManager.GetString("msg2561", resourceCulture);
            }
        }

        public static string msg2576
        {
            get
            {
                return ResourceManager.GetString("msg2576", resourceCulture);
            }
        }

        public static string msg2577
        {
            get
            {
                return ResourceManager.GetString("msg2577", resourceCulture);
            }
        }

        public static string msg2578
        {
            get
            {
                return ResourceManager.GetString("msg2578", resourceCulture);
            }
        }

        public static string msg2579
        {
            get
            {
                return ResourceManager.GetString("msg2579", resourceCulture);
            }
        }

        public static string msg2582
        {
            get
            {
                return ResourceManager.GetString("msg2582", resourceCulture);
            }
        }

        public static string msg2584
        {
            get
            {
                return ResourceManager.GetString("msg2584", resourceCulture);
            }
        }

        public static string msg2585
        {
            get
            {
                return ResourceManager.GetString("msg2585", resourceCulture);
            }
        }

        public static string msg2595
        {
            get
            {
                return ResourceManager.GetString("msg2595", resourceCulture);
            }
        }

        public static string msg2596
        {
            get
            {
                return ResourceManager.GetString("msg2596", resourceCulture);
            }
        }

        public static string msg2597
        {
            get
            {
                return ResourceManager.GetString("msg2597", resourceCulture);
            }
        }

        public static string msg2600
        {
            get
            {
                return ResourceManager.GetString("msg2600", resourceCulture);
            }
        }

        public static string msg2604
        {
            get
            {
                return ResourceManager.GetString("msg2604", resourceCulture);
            }
        }

        public static string msg2610
        {
            get
            {
                return ResourceManager.GetString("msg2610", resourceCulture);
            }
        }

        public static string msg2624
        {
            get
            {
                return ResourceManager.GetString("msg2624", resourceCulture);
            }
        }

        public static string msg2625
        {
            get
            {
                return ResourceManager.GetString("msg2625", resourceCulture);
            }
        }

        public static string msg2633
        {
            get
            {
                return ResourceManager.GetString("msg2633", resourceCulture);
            }
        }

        public static string msg2651
        {
            get
            {
                return ResourceManager.GetString("msg2651", resourceCulture);
            }
        }

        public static string msg2685
        {
            get
            {
                return ResourceManager.GetString("msg2685", resourceCulture);
            }
        }

        public static string msg2700
        {
            get
            {
                return ResourceManager.GetString("msg2700", resourceCulture);
            }
        }

        public static string msg2703
        {
            get
            {
                return ResourceManager.GetString("msg2703", resourceCulture);
            }
        }

        public static string msg2706
        {
            get
            {
                return ResourceManager.GetString("msg2706", resourceCulture);
            }
        }

        public static string msg2707
        {
            get
            {
                return ResourceManager.GetString("msg2707", resourceCulture);
            }
        }

        public static string msg2708
        {
            get
            {
                return ResourceManager.GetString("msg2708", resourceCulture);
            }
        }

        public static string msg2709
        {
            get
            {
                return ResourceManager.GetString("msg2709", resourceCulture);
            }
        }

        public static string msg2710
        {
            get
            {
                return ResourceManager.GetString("msg2710", resourceCulture);
            }
        }

        public static string msg2712
        {
            get
            {
                return ResourceManager.GetString("msg2712", resourceCulture);
            }
        }

        public static string msg2713
        {
            get
            {
                return ResourceManager.GetString("msg2713", resourceCulture);
            }
        }

        public static string msg2714
        {
            get
            {
                return ResourceManager.GetString("msg2714", resourceCulture);
            }
        }

        public static string msg2715
        {
            get
            {
                return ResourceManager.GetString("msg2715", resourceCulture);
            }
        }

        public static string msg2719
        {
            get
            {
                return ResourceManager.GetString("msg2719", resourceCulture);
            }
        }

        public static string msg2727
        {
            get
            {
                return ResourceManager.GetString("msg2727", resourceCulture);
            }
        }

        public static string msg2732
        {
            get
            {
                return ResourceManager.GetString("msg2732", resourceCulture);
            }
        }

        public static string msg2733
        {
            get
            {
                return ResourceManager.GetString("msg2733", resourceCulture);
            }
        }

        public static string msg2752
        {
            get
            {
                return ResourceManager.GetString("msg2752", resourceCulture);
            }
        }

        public static string msg2753
        {
            get
            {
                return ResourceManager.GetString("msg2753", resourceCulture);
            }
        }

        public static string msg2761
        {
            get
            {
                return ResourceManager.GetString("msg2761", resourceCulture);
            }
        }

        public static string msg2772
        {
            get
            {
                return ResourceManager.GetString("msg2772", resourceCulture);
            }
        }

        public static string msg2773
        {
            get
            {
                return ResourceManager.GetString("msg2773", resourceCulture);
            }
        }

        public static string msg2775
        {
            get
            {
                return ResourceManager.GetString("msg2775", resourceCulture);
            }
        }

        public static string msg2779
        {
            get
            {
                return ResourceManager.GetString("msg2779", resourceCulture);
            }
        }

        public static string msg2781
        {
            get
            {
                return ResourceManager.GetString("msg2781", resourceCulture);
            }
        }

        public static string msg2830
        {
            get
            {
                return ResourceManager.GetString("msg2830", resourceCulture);
            }
        }

        public static string msg2832
        {
            get
            {
                return ResourceManager.GetString("msg2832", resourceCulture);
            }
        }

        public static string msg2862
        {
            get
            {
                return ResourceManager.GetString("msg2862", resourceCulture);
            }
        }

        public static string msg2894
        {
            get
            {
                return ResourceManager.GetString("msg2894", resourceCulture);
            }
        }

        public static string msg2896
        {
            get
            {
                return ResourceManager.GetString("msg2896", resourceCulture);
            }
        }

        public static string msg2898
        {
            get
            {
                return ResourceManager.GetString("msg2898", resourceCulture);
            }
        }

        public static string msg2911
        {
            get
            {
                return ResourceManager.GetString("msg2911", resourceCulture);
            }
        }

        public static string msg2912
        {
            get
            {
                return ResourceManager.GetString("msg2912", resourceCulture);
            }
        }

        public static string msg2916
        {
            get
            {
                return ResourceManager.GetString("msg2916", resourceCulture);
            }
        }

        public static string msg2929
        {
            get
            {
                return ResourceManager.GetString("msg2929", resourceCulture);
            }
        }

        public static string msg2960
        {
            get
            {
                return ResourceManager.GetString("msg2960", resourceCulture);
            }
        }

        public static string msg2961
        {
            get
            {
                return ResourceManager.GetString("msg2961", resourceCulture);
            }
        }

        public static string msg2980
        {
            get
            {
                return ResourceManager.GetString("msg2980", resourceCulture);
            }
        }

        public static string msg2981
        {
            get
            {
                return ResourceManager.GetString("msg2981", resourceCulture);
            }
        }

        public static string msg2995
        {
            get
            {
                return ResourceManager.GetString("msg2995", resourceCulture);
            }
        }

        public static string msg2996
        {
            get
            {
                return ResourceManager.GetString("msg2996", resourceCulture);
            }
        }

        public static string msg3000
        {
            get
            {
                return ResourceManager.GetString("msg3000", resourceCulture);
            }
        }

        public static string msg3022
        {
            get
            {
                return ResourceManager.GetString("msg3022", resourceCulture);
            }
        }

        public static string msg3038
        {
            get
            {
                return ResourceManager.GetString("msg3038", resourceCulture);
            }
        }

        public static string msg3048
        {
            get
            {
                return ResourceManager.GetString("msg3048", resourceCulture);
            }
        }

        public static string msg3069
        {
            get
            {
                return ResourceManager.GetString("msg3069", resourceCulture);
            }
        }

        public static string msg3088
        {
            get
            {
                return ResourceManager.GetString("msg3088", resourceCulture);
            }
        }

        public static string msg3100
        {
            get
            {
                return ResourceManager.GetString("msg3100", resourceCulture);
            }
        }

        public static string msg3101
        {
            get
            {
                return ResourceManager.GetString("msg3101", resourceCulture);
            }
        }

        public static string msg3112
        {
            get
            {
                return ResourceManager.GetString("msg3112", resourceCulture);
            }
        }

        public static string msg3114
        {
            get
            {
                return ResourceManager.GetString("msg3114", resourceCulture);
            }
        }

        public static string msg3116
        {
            get
            {
                return ResourceManager.GetString("msg3116", resourceCulture);
            }
        }

        public static string msg3133
        {
            get
            {
                return ResourceManager.GetString("msg3133", resourceCulture);
            }
        }

        public static string msg3166
        {
            get
            {
                return ResourceManager.GetString("msg3166", resourceCulture);
            }
        }

        public static string msg3170
        {
            get
            {
                return ResourceManager.GetString("msg3170", resourceCulture);
            }
        }

        public static string msg3211
        {
            get
            {
                return ResourceManager.GetString("msg3211", resourceCulture);
            }
        }

        public static string msg3221
        {
            get
            {
                return ResourceManager.GetString("msg3221", resourceCulture);
            }
        }

        public static string msg3222
        {
            get
            {
                return ResourceManager.GetString("msg3222", resourceCulture);
            }
        }

        public static string msg3224
        {
            get
            {
                return ResourceManager.GetString("msg3224", resourceCulture);
            }
        }

        public static string msg3225
        {
            get
            {
                return ResourceManager.GetString("msg3225", resourceCulture);
            }
        }

        public static string msg3231
        {
            get
            {
                return ResourceManager.GetString("msg3231", resourceCulture);
            }
        }

        public static string msg3232
        {
            get
            {
                return ResourceManager.GetString("msg3232", resourceCulture);
            }
        }

        public static string msg3233
        {
            get
            {
                return ResourceManager.GetString("msg3233", resourceCulture);
            }
        }

        public static string msg3234
        {
            get
            {
                return ResourceManager.GetString("msg3234", resourceCulture);
            }
        }

        public static string msg3236
        {
            get
            {
                return ResourceManager.GetString("msg3236", resourceCulture);
            }
        }

        public static string msg3237
        {
            get
            {
                return ResourceManager.GetString("msg3237", resourceCulture);
            }
        }

        public static string msg3245
        {
            get
            {
                return ResourceManager.GetString("msg3245", resourceCulture);
            }
        }

        public static string msg3246
        {
            get
            {
                return ResourceManager.GetString("msg3246", resourceCulture);
            }
        }

        public static string msg3247
        {
            get
            {
                return ResourceManager.GetString("msg3247", resourceCulture);
            }
        }

        public static string msg3248
        {
            get
            {
                return ResourceManager.GetString("msg3248", resourceCulture);
            }
        }

        public static string msg3249
        {
            get
            {
                return ResourceManager.GetString("msg3249", resourceCulture);
            }
        }

        public static string msg3257
        {
            get
            {
                return ResourceManager.GetString("msg3257", resourceCulture);
            }
        }

        public static string msg3264
        {
            get
            {
                return ResourceManager.GetString("msg3264", resourceCulture);
            }
        }

        public static string msg3266
        {
            get
            {
                return ResourceManager.GetString("msg3266", resourceCulture);
            }
        }

        public static string msg3271
        {
            get
            {
                return ResourceManager.GetString("msg3271", resourceCulture);
            }
        }

        public static string msg3273
        {
            get
            {
                return ResourceManager.GetString("msg3273", resourceCulture);
            }
        }

        public static string msg3274
        {
            get
            {
                return ResourceManager.GetString("msg3274", resourceCulture);
            }
        }

        public static string msg3277
        {
            get
            {
                return ResourceManager.GetString("msg3277", resourceCulture);
            }
        }

        public static string msg3288
        {
            get
            {
                return ResourceManager.GetString("msg3288", resourceCulture);
            }
        }

        public static string msg3290
        {
            get
            {
                return ResourceManager.GetString("msg3290", resourceCulture);
            }
        }

        public static string msg3296
        {
            get
            {
                return ResourceManager.GetString("msg3296", resourceCulture);
            }
        }

        public static string msg3325
        {
            get
            {
                return ResourceManager.GetString("msg3325", resourceCulture);
            }
        }

        public static string msg3327
        {
            get
            {
                return ResourceManager.GetString("msg3327", resourceCulture);
            }
        }

        public static string msg3330
        {
            get
            {
                return ResourceManager.GetString("msg3330", resourceCulture);
            }
        }

        public static string msg3331
        {
            get
            {
                return ResourceManager.GetString("msg3331", resourceCulture);
            }
        }

        public static string msg3335
        {
            get
            {
                return ResourceManager.GetString("msg3335", resourceCulture);
            }
        }

        public static string msg3336
        {
            get
            {
                return ResourceManager.GetString("msg3336", resourceCulture);
            }
        }

        public static string msg3337
        {
            get
            {
                return ResourceManager.GetString("msg3337", resourceCulture);
            }
        }

        public static string msg3353
        {
            get
            {
                return ResourceManager.GetString("msg3353", resourceCulture);
            }
        }

        public static string msg3354
        {
            get
            {
                return ResourceManager.GetString("msg3354", resourceCulture);
            }
        }

        public static string msg3355
        {
            get
            {
                return ResourceManager.GetString("msg3355", resourceCulture);
            }
        }

        public static string msg3364
        {
            get
            {
                return ResourceManager.GetString("msg3364", resourceCulture);
            }
        }

        public static string msg3395
        {
            get
            {
                return ResourceManager.GetString("msg3395", resourceCulture);
            }
        }

        public static string msg3401
        {
            get
            {
                return ResourceManager.GetString("msg3401", resourceCulture);
            }
        }

        public static string msg3414
        {
            get
            {
                return ResourceManager.GetString("msg3414", resourceCulture);
            }
        }

        public static string msg3415
        {
            get
            {
                return ResourceManager.GetString("msg3415", resourceCulture);
            }
        }

        public static string msg3416
        {
            get
            {
                return ResourceManager.GetString("msg3416", resourceCulture);
            }
        }

        public static string msg3417
        {
            get
            {
                return ResourceManager.GetString("msg3417", resourceCulture);
            }
        }

        public static string msg3427
        {
            get
            {
                return ResourceManager.GetString("msg3427", resourceCulture);
            }
        }

        public static string msg3430
        {
            get
            {
                return ResourceManager.GetString("msg3430", resourceCulture);
            }
        }

        public static string msg3438
        {
            get
            {
                return ResourceManager.GetString("msg3438", resourceCulture);
            }
        }

        public static string msg3451
        {
            get
            {
                return ResourceManager.GetString("msg3451", resourceCulture);
            }
        }

        public static string msg3458
        {
            get
            {
                return ResourceManager.GetString("msg3458", resourceCulture);
            }
        }

        public static string msg3459
        {
            get
            {
                return ResourceManager.GetString("msg3459", resourceCulture);
            }
        }

        public static string msg3461
        {
            get
            {
                return ResourceManager.GetString("msg3461", resourceCulture);
            }
        }

        public static string msg3462
        {
            get
            {
                return ResourceManager.GetString("msg3462", resourceCulture);
            }
        }

        public static string msg3463
        {
            get
            {
                return ResourceManager.GetString("msg3463", resourceCulture);
            }
        }

        public static string msg3470
        {
            get
            {
                return ResourceManager.GetString("msg3470", resourceCulture);
            }
        }

        public static string msg3477
        {
            get
            {
                return ResourceManager.GetString("msg3477", resourceCulture);
            }
        }

        public static string msg3478
        {
            get
            {
                return ResourceManager.GetString("msg3478", resourceCulture);
            }
        }

        public static string msg3491
        {
            get
            {
                return ResourceManager.GetString("msg3491", resourceCulture);
            }
        }

        public static string msg3500
        {
            get
            {
                return ResourceManager.GetString("msg3500", resourceCulture);
            }
        }

        public static string msg3502
        {
            get
            {
                return ResourceManager.GetString("msg3502", resourceCulture);
            }
        }

        public static string msg3503
        {
            get
            {
                return ResourceManager.GetString("msg3503", resourceCulture);
            }
        }

        public static string msg3506
        {
            get
            {
                return ResourceManager.GetString("msg3506", resourceCulture);
            }
        }

        public static string msg3512
        {
            get
            {
                return ResourceManager.GetString("msg3512", resourceCulture);
            }
        }

        public static string msg3513
        {
            get
            {
                return ResourceManager.GetString("msg3513", resourceCulture);
            }
        }

        public static string msg3514
        {
            get
            {
                return ResourceManager.GetString("msg3514", resourceCulture);
            }
        }

        public static string msg3515
        {
            get
            {
                return ResourceManager.GetString("msg3515", resourceCulture);
            }
        }

        public static string msg3528
        {
            get
            {
                return ResourceManager.GetString("msg3528", resourceCulture);
            }
        }

        public static string msg3529
        {
            get
            {
                return ResourceManager.GetString("msg3529", resourceCulture);
            }
        }

        public static string msg3531
        {
            get
            {
                return ResourceManager.GetString("msg3531", resourceCulture);
            }
        }

        public static string msg3536
        {
            get
            {
                return ResourceManager.GetString("msg3536", resourceCulture);
            }
        }

        public static string msg3541
        {
            get
            {
                return ResourceManager.GetString("msg3541", resourceCulture);
            }
        }

        public static string msg3583
        {
            get
            {
                return ResourceManager.GetString("msg3583", resourceCulture);
            }
        }

        public static string msg3584
        {
            get
            {
                return ResourceManager.GetString("msg3584", resourceCulture);
            }
        }

        public static string msg3628
        {
            get
            {
                return ResourceManager.GetString("msg3628", resourceCulture);
            }
        }

        public static string msg3634
        {
            get
            {
                return ResourceManager.GetString("msg3634", resourceCulture);
            }
        }

        public static string msg3640
        {
            get
            {
                return ResourceManager.GetString("msg3640", resourceCulture);
            }
        }

        public static string msg3653
        {
            get
            {
                return ResourceManager.GetString("msg3653", resourceCulture);
            }
        }

        public static string msg3658
        {
            get
            {
                return ResourceManager.GetString("msg3658", resourceCulture);
            }
        }

        public static string msg3659
        {
            get
            {
                return ResourceManager.GetString("msg3659", resourceCulture);
            }
        }

        public static string msg3661
        {
            get
            {
                return ResourceManager.GetString("msg3661", resourceCulture);
            }
        }

        public static string msg3664
        {
            get
            {
                return ResourceManager.GetString("msg3664", resourceCulture);
            }
        }

        public static string msg3665
        {
            get
            {
                return ResourceManager.GetString("msg3665", resourceCulture);
            }
        }

        public static string msg3666
        {
            get
            {
                return ResourceManager.GetString("msg3666", resourceCulture);
            }
        }

        public static string msg3668
        {
            get
            {
                return ResourceManager.GetString("msg3668", resourceCulture);
            }
        }

        public static string msg3669
        {
            get
            {
                return ResourceManager.GetString("msg3669", resourceCulture);
            }
        }

        public static string msg3673
        {
            get
            {
                return ResourceManager.GetString("msg3673", resourceCulture);
            }
        }

        public static string msg3674
        {
            get
            {
                return ResourceManager.GetString("msg3674", resourceCulture);
            }
        }

        public static string msg3675
        {
            get
            {
                return ResourceManager.GetString("msg3675", resourceCulture);
            }
        }

        public static string msg3676
        {
            get
            {
                return ResourceManager.GetString("msg3676", resourceCulture);
            }
        }

        public static string msg3682
        {
            get
            {
                return ResourceManager.GetString("msg3682", resourceCulture);
            }
        }

        public static string msg3683
        {
            get
            {
                return ResourceManager.GetString("msg3683", resourceCulture);
            }
        }

        public static string msg3689
        {
            get
            {
                return ResourceManager.GetString("msg3689", resourceCulture);
            }
        }

        public static string msg3690
        {
            get
            {
                return ResourceManager.GetString("msg3690", resourceCulture);
            }
        }

        public static string msg3695
        {
            get
            {
                return ResourceManager.GetString("msg3695", resourceCulture);
            }
        }

        public static string msg3698
        {
            get
            {
                return ResourceManager.GetString("msg3698", resourceCulture);
            }
        }

        public static string msg3699
        {
            get
            {
                return ResourceManager.GetString("msg3699", resourceCulture);
            }
        }

        public static string msg3722
        {
            get
            {
                return ResourceManager.GetString("msg3722", resourceCulture);
            }
        }

        public static string msg3725
        {
            get
            {
                return ResourceManager.GetString("msg3725", resourceCulture);
            }
        }

        public static string msg3728
        {
            get
            {
                return ResourceManager.GetString("msg3728", resourceCulture);
            }
        }

        public static string msg3729
        {
            get
            {
                return ResourceManager.GetString("msg3729", resourceCulture);
            }
        }

        public static string msg3730
        {
            get
            {
                return ResourceManager.GetString("msg3730", resourceCulture);
            }
        }

        public static string msg3731
        {
            get
            {
                return ResourceManager.GetString("msg3731", resourceCulture);
            }
        }

        public static string msg3732
        {
            get
            {
                return ResourceManager.GetString("msg3732", resourceCulture);
            }
        }

        public static string msg3733
        {
            get
            {
                return ResourceManager.GetString("msg3733", resourceCulture);
            }
        }

        public static string msg3734
        {
            get
            {
                return ResourceManager.GetString("msg3734", resourceCulture);
            }
        }

        public static string msg3735
        {
            get
            {
                return ResourceManager.GetString("msg3735", resourceCulture);
            }
        }

        public static string msg3736
        {
            get
            {
                return ResourceManager.GetString("msg3736", resourceCulture);
            }
        }

        public static string msg3737
        {
            get
            {
                return ResourceManager.GetString("msg3737", resourceCulture);
            }
        }

        public static string msg3738
        {
            get
            {
                return ResourceManager.GetString("msg3738", resourceCulture);
            }
        }

        public static string msg3749
        {
            get
            {
                return ResourceManager.GetString("msg3749", resourceCulture);
            }
        }

        public static string msg3750
        {
            get
            {
                return ResourceManager.GetString("msg3750", resourceCulture);
            }
        }

        public static string msg3751
        {
            get
            {
                return ResourceManager.GetString("msg3751", resourceCulture);
            }
        }

        public static string msg3752
        {
            get
            {
                return ResourceManager.GetString("msg3752", resourceCulture);
            }
        }

        public static string msg3753
        {
            get
            {
                return ResourceManager.GetString("msg3753", resourceCulture);
            }
        }

        public static string msg3754
        {
            get
            {
                return ResourceManager.GetString("msg3754", resourceCulture);
            }
        }

        public static string msg3755
        {
            get
            {
                return ResourceManager.GetString("msg3755", resourceCulture);
            }
        }

        public static string msg3756
        {
            get
            {
                return ResourceManager.GetString("msg3756", resourceCulture);
            }
        }

        public static string msg3759
        {
            get
            {
                return ResourceManager.GetString("msg3759", resourceCulture);
            }
        }

        public static string msg3760
        {
            get
            {
                return ResourceManager.GetString("msg3760", resourceCulture);
            }
        }

        public static string msg3761
        {
            get
            {
                return ResourceManager.GetString("msg3761", resourceCulture);
            }
        }

        public static string msg3763
        {
            get
            {
                return ResourceManager.GetString("msg3763", resourceCulture);
            }
        }

        public static string msg3764
        {
            get
            {
                return ResourceManager.GetString("msg3764", resourceCulture);
            }
        }

        public static string msg3766
        {
            get
            {
                return ResourceManager.GetString("msg3766", resourceCulture);
            }
        }
    }
}
