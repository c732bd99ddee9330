/*
 * Lays out children like an absolute layout, but each child carries two rectangles, a main bounds
 * and a constant bounds, each with its own per-component flags. In LayoutChildren, each component
 * of both rectangles is either kept as is or multiplied by the layout area's width or height,
 * according to its flag. The two results are then summed before the child is positioned. Children
 * store these settings in four attached properties that are read through the matching static
 * getters. The layout requests exactly the size constraints it is given.
 */
using Xamarin.Forms;

namespace Massage
{
    public class MyAbsoluteLayout : Layout<View>
    {
        // コンストラクタ
        public MyAbsoluteLayout()
        {
        }
        // デフォルトは自動でサイズを設定
        public static double AutoSize { get => -1; }
        // GetXXXメソッドはプロパティを取得するメソッドです。
        // attachedで指定したbindableプロパティのレイアウト設定を、
        // childrenで設定されたビューから取り出しています。
        // getter
        [TypeConverter(typeof(BoundsTypeConverter))]
        public static Rectangle GetLayoutBounds(BindableObject bindable)
        {
            // When the child never set this property, the result is the default Rectangle(0, 0,
            // AutoSize, AutoSize).
            return (Rectangle)bindable.GetValue(LayoutBoundsProperty);
        }

        [TypeConverter(typeof(BoundsTypeConverter))]
        public static Rectangle GetLayoutConstantBounds(BindableObject bindable)
        {
            // Defaults to an all-zero rectangle, so unset constant bounds add nothing to the main
            // bounds.
            return (Rectangle)bindable.GetValue(LayoutConstantBoundsProperty);
        }

        [TypeConverter(typeof(AbsoluteLayoutFlagsRectangleConverter))]
        public static AbsoluteLayoutFlagsRectangle GetLayoutBoundsFlags(BindableObject bindable)
        {
            // Defaults to None on every component, so unset bounds are used as absolute units.
            return (AbsoluteLayoutFlagsRectangle)bindable.GetValue(LayoutBoundsFlagsProperty);
        }

        [TypeConverter(typeof(AbsoluteLayoutFlagsRectangleConverter))]
        public static AbsoluteLayoutFlagsRectangle GetLayoutConstantBoundsFlags(BindableObject bindable)
        {
            return (AbsoluteLayoutFlagsRectangle)bindable.GetValue(LayoutConstantBoundsFlagsProperty);
        }

        // 設定値(flag)に従って配置に利用する値を計算する
        private static double calcWithFlag(double d, Rectangle r, AbsoluteLayoutFlags f)
        {
            // Flags are compared with ==, so a combined value such as
            // XProportional|WidthProportional or All matches no branch and d is returned
            // unchanged. Example: d = 0.5 with YProportional in an area 400 high gives 200.
            if(f == AbsoluteLayoutFlags.None)
            {
                return d;
            }
            else if(f == AbsoluteLayoutFlags.XProportional)
            {
                return d * r.Width;
            }
            else if (f == AbsoluteLayoutFlags.YProportional)
            {
                return d * r.Height;
            }
            else if (f == AbsoluteLayoutFlags.WidthProportional)
            {
                return d * r.Width;
            }
            else if (f == AbsoluteLayoutFlags.HeightProportional)
            {
                return d * r.Height;
            }
            return d;
        }

        // 配置
        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            // Only the area's Width and Height are used, when proportional values are scaled.
            var area = new Rectangle(x, y, width, height);

            for (var i = 0; i < Children.Count; i++)
            {
                var child = Children[i];

                // Hidden children are skipped without being laid out.
                if (!child.IsVisible)
                    continue;

                // i番目の子供の設定値(プロパティ)Boundsを取得
                var childLayoutBounds = GetLayoutBounds(child);
                // プロパティ設定値の指定方法(絶対値or比率)の取得
                AbsoluteLayoutFlagsRectangle flag = GetLayoutBoundsFlags(child);
                // フラグに合わせて表記変換
                childLayoutBounds.X = calcWithFlag(childLayoutBounds.X, area, flag.X);
                // Rectangle is a struct, so these assignments change only the local copy and not
                // the stored attached property value.
                childLayoutBounds.Y = calcWithFlag(childLayoutBounds.Y, area, flag.Y);
                // AutoSize gets no special handling here: the default width of -1 stays -1 under
                // None, and becomes -area.Width under WidthProportional.
                childLayoutBounds.Width = calcWithFlag(childLayoutBounds.Width, area, flag.Width);
                childLayoutBounds.Height = calcWithFlag(childLayoutBounds.Height, area, flag.Height);

                // Noneだった時のサイズ
                var constBounds = GetLayoutConstantBounds(child);
                // 計算方法
                var constFlags = GetLayoutConstantBoundsFlags(child);
                // フラグに合わせて表記変換
                constBounds.X = calcWithFlag(constBounds.X, area, constFlags.X);
                constBounds.Y = calcWithFlag(constBounds.Y, area, constFlags.Y);
                constBounds.Width = calcWithFlag(constBounds.Width, area, constFlags.Width);
                constBounds.Height = calcWithFlag(constBounds.Height, area, constFlags.Height);

                // The constant bounds are added component by component. For example, X 0.5 with
                // XProportional in a 400-wide area gives 200, and a constant X of 10 with flag
                // None then gives 210.
                childLayoutBounds.X += constBounds.X;
                childLayoutBounds.Y += constBounds.Y;
                childLayoutBounds.Width += constBounds.Width;
                childLayoutBounds.Height += constBounds.Height;

                // 子供の配置を設定
                child.Layout(childLayoutBounds);
            }
        }

        // 要求サイズを処理するメソッド
        protected override SizeRequest OnSizeRequest(double widthConstraint, double heightConstraint)
        {
            // Both the requested and minimum sizes equal the constraints, so the layout claims all
            // the space offered, and any constraint, including an infinite one, is returned
            // unchanged.
            return new SizeRequest(
                new Size(widthConstraint, heightConstraint),
                new Size(widthConstraint, heightConstraint)
            );
        }

        // attached property
        // LayoutBounds: Rectangle構造体で指定
        public static readonly BindableProperty LayoutBoundsProperty = BindableProperty.CreateAttached(
            "LayoutBounds",                             		// プロパティ名
            typeof(Rectangle),                            // プロパティ型
            typeof(MyAbsoluteLayout),                     // 自分自身の型
            new Rectangle(0, 0, AutoSize, AutoSize),    // デフォルト値
            BindingMode.OneWay                          // リロードタイミング
		);

        /// <summary>
        /// Per-component flags that decide whether each LayoutBounds value is absolute or a
        /// proportion of the area.
        /// </summary>
        public static readonly BindableProperty LayoutBoundsFlagsProperty = BindableProperty.CreateAttached(
            "LayoutBoundsFlags",                                            // プロパティ名
            typeof(AbsoluteLayoutFlagsRectangle),                           // プロパティ型
            typeof(MyAbsoluteLayout),                                       // 自分自身の型
            new AbsoluteLayoutFlagsRectangle(                               // デフォルト値
                AbsoluteLayoutFlags.None, AbsoluteLayoutFlags.None,
                AbsoluteLayoutFlags.None, AbsoluteLayoutFlags.None
                ),
            BindingMode.OneWay                                              // リロードタイミング
		);

        /// <summary>
        /// Amounts added to LayoutBounds component by component after both rectangles are scaled.
        /// </summary>
        public static readonly BindableProperty LayoutConstantBoundsProperty = BindableProperty.CreateAttached(
            "LayoutConstantBounds", typeof(Rectangle), typeof(MyAbsoluteLayout),
            new Rectangle(0, 0, 0, 0),
            BindingMode.OneWay
        );

        /// <summary>
        /// Flags for LayoutConstantBounds, interpreted by calcWithFlag in the same way as those for
        /// the main bounds; each defaults to None.
        /// </summary>
        public static readonly BindableProperty LayoutConstantBoundsFlagsProperty = BindableProperty.CreateAttached(
            "LayoutConstantBoundsFlags", typeof(AbsoluteLayoutFlagsRectangle), typeof(MyAbsoluteLayout),
            new AbsoluteLayoutFlagsRectangle(
                AbsoluteLayoutFlags.None, AbsoluteLayoutFlags.None,
                AbsoluteLayoutFlags.None, AbsoluteLayoutFlags.None
            ),
            BindingMode.OneWay
        );
    }
}
