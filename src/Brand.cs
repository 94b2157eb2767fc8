/*
 * Supplies the application's shared look: a fixed colour palette, a logo image and window icon, an
 * optional icon font, and helpers that size and style WinForms controls. The static constructor
 * loads both images once, preferring files beside the executable over PNG data kept as base64 text
 * in two string arrays, then picks the first installed icon font from a short list. S converts
 * design pixels, laid out at 96 DPI, into display pixels, and Cm, MakeButton and every glyph size
 * go through it. Glyph draws one character of the icon font into a bitmap, which MakeButton,
 * MakeMiniButton, SetButton and StyleItem use. Restyle colours a button from the int kind kept in
 * its Tag and from Enabled, and runs again whenever Enabled changes.
 */
using System;
using System.IO;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace SolvaTor {
    /// <summary>
    /// Every member is static, so all of them are shared across the process, and the static
    /// constructor runs once, before the first use of any static field or method.
    /// </summary>
    internal static class Brand {
        /// <summary>
        /// A host:port string constant. Because it is const, callers in other assemblies compile
        /// its value into themselves, so a change only reaches them when they are rebuilt.
        /// </summary>
        public const string DefaultRelay = "relay.example:7771";
        /// <summary>
        /// Restyle uses this for kind 0 buttons, which is also the fallback when a button's Tag
        /// holds no int.
        /// </summary>
        public static readonly Color Teal = Color.FromArgb(43, 133, 141);
        public static readonly Color TealDark = Color.FromArgb(31, 102, 109);
        public static readonly Color Gray = Color.FromArgb(158, 163, 165);
        public static readonly Color Dark = Color.FromArgb(38, 50, 56);
        public static readonly Color Back = Color.FromArgb(238, 243, 244);
        /// <summary>
        /// Restyle uses this for kind 2 buttons.
        /// </summary>
        public static readonly Color Danger = Color.FromArgb(192, 57, 43);
        /// <summary>
        /// Restyle uses this for kind 3 buttons.
        /// </summary>
        public static readonly Color Green = Color.FromArgb(47, 185, 125);

        // Embedded logo/mark PNGs (dropped next to the exe override the embedded copies)
        static readonly string[] LogoParts = {
"iVBORw0KGgoAAAANSUhEUgAAAq0AAACMCAMAAABh7WAjAAABIFBMVEX///////7+/////v7+/v/+/v79/v/9/v79/f79/f38/v78/f38/P38/P",
"z7/f37+/v6+vr4+Pj0+Pjw9fbt8/Tu7u7h7u/h5+jc4OHX2drR09TJ3+G709XJysqlys2+v7+wsbKlqaugpKago6Weo6aeo6Wdo6WfoqSdoqWf",
"n5+PvsF+tLhxrbFlpaqboKOan6KOn6JZn6WYnJ+Xmpxxl5tCkZc9jpQ2ipE5howuho0uhowuhYwtho0thY0thYwthYsthIsshYwshYsshIsrhY",
"srhIwrhIsrhIoqhIt0dHQ0foMpg4ongokmgYgkgIcif4YhfoUgfoUffYUdfIMZeoFUVFQ6OjopKSkiIiIWFhYGBgYEBAQDAwMCAgIBAQEAAABV",
"jI/ZAAAvUElEQVR42u2dCXfqOrKodXnxYxOaMIV5zs65nTAkC1jActLX9xFuc8MCMzhhnv7/v3gqeZKNARMckuxD9eqzA9iyJH8ul0pVEkJ7xW",
"Z3MuQP+3Uolszm8oVipVKt1mq1aqVSLBby2WQ8FvSJB19Kx57lLKcX5tIO/3hC8Wy+WKn9u9Pt9bp8p9Npg3Q6PP7c49tstVjIJWPXItV227nj",
"znJqsTsBO18sma+wXUHAVDYbHJZ6vdFoNJtN/N86+dxsd7oDof9aLWTjQXLm5RnYs5xUqwJwwXiuUh8IfLvOPXF1QNRQgNonrtnpvfG1QjbmO2",
"vYs5xSrYIBEEwWal2Bf+VYbiunOmbZeqcvtCs5EdizDXuWTxcboHqNURX6bbOkKoKVcJMX+Eo25pSgP8tZPs8EAMJiuUqv337mXpofkEadbfBC",
"o5gMSuSf5SyfxqovWWwPOtyBSlWnYtlmb1DNxcAgOPfqWT5DLuxgAlR6veZTvXmkNDiuI7wUYv8hauuznMXisRVmNVvp8xzXtESwgu13inF05v",
"Usn8CqP1kR+GeLWBUVbL3HF7A9cHn2D5zFUoPVjlntmDEBGi91UcxYtly9384Hz+brWSxVrLFCj2d3svrCcc8cHn29djodnsy/Nuvkq93YPjeF",
"WtZ/dr+exTLFep1r9HfYqy9AaZvvC8Kg12Fr1WqFhLY0u/0B/oZ/xczuAJ1tCxVsvv469/RZjhZMUbwiYB24zfh84tq9gdCpVQo5iLgKBYPXIM",
"FgLBZPQrwL2xP6fPNpK7EvbJfPX5/V61mOFZsd+XNdnm1sc0S9doVerZhLKnGBerm6DsWzhUpT6He45/o285Wo17P1epZjLdaK8GJsBHBPWKk+",
"V3LxoEc62um0Y2GIwF+X+Avxp+tYslDlB3x9y0CN5fmcDznPPX6WI2B1Zttd1lCtPjW6AlvMhn0ip/ZtL3Ib5pZEF5KYLV7oPHHG6vWtGENnY+",
"AsH4c1WBCaRnDVn9oCX8yGQHPatfF/NkYSm00zVCOJA/54vjro1g3nbdkumzwbA2f5sAQrgpHFWn/iB7V8DN7/lwqpRIc6NeAyTuclhTIjhRoW",
"+X7zydg5kD3jepYPiq/wZmAF1J95oZIN0qgy9kuFsiuf3399fe33eeSvsJnA2ChgffHC68DIycD9Tzd+xvUsH5NkjzOwVzuY1Wsq/p+RRlL+ED",
"isCsViRZRiMZ/LxmNBN/nVab+QDr/E/4nlm/3GZuFPvYoPndMKzvIRKXQ3gOLaQlVkVUaVpGeF4rlihe0OBKHf6/I838H/7/bgY7tazCdjJCFL",
"VsU2+DdWaPc2HVqNduysXM/yIal0GvrY/z6bCyppKjbyLx7qF8kEQLvOPT+TREIQSCF84iAfayDwVSkhSzYYAPZ4sd/RGxpcP/kT3FgMLUeX5v",
"a4PR7P2R1ypFTbWlrZTg9CpiRWGScS07N6QrfNbY0HAGwbJCErC+My2YDAhXiStYFugosTkmen61k+JEW+rsFuUE3a0S+JVawdPfF8td/vcPsz",
"CTCyza7QLpLBmcwrZj3f06pXjv8Jwyx/iBbfcYU5UGsIEsF/neUIyfYplP7V7heU2D6G5BEUO8IBOS/cU7MLji+kTLFiLZqsDv6lFsB1qtfo4r",
"ubAShaflDkrhw5bk7DhcZrkAT+6yxHSLCizmOxvVoSSW9pG/4nmK0K3RfusJwX7qkttAtxu5w/iM2BYGGgzD/U2bcf4HDFtJZu72S5OZ7W0Xw2",
"m8/PtB4r8XaX5WDVlaeXt2JYYQxyXmrbplD3xGo/S/ktkkPLgWwwt4uNXkiGfc+7Gdvfj9b1YrVNt9op+WjP2K/E0A07vQ7ZloIZ+dgrq0Z9ao",
"mfrIfsECvYa7fb/KCT80uKFRsBTsgjYD+aSsg1+iS/RSwOdxVcpCNexPcDIgVOSqsl9VXl4oBjGcuvznw2rtfZYo1lK2Btio/GJUKxYp9nj0l7",
"5eoDFvIFbFKJ/mSxytbIRX7A1MBJaY1R4v9Q79iw0ZbPFwqFfD57rXx7RRd8LbeAPjZoSWfZMEHWlrgTV2QPhoN+cDGSi0O4a7vHHZuiLeULKJ",
"bFxXUI4mOZnzCPdUpamUrvtS1K4y0GquLwOxiuvb0JIG/vFWkMy6DralcumHtPoiupZcHqu3xsNYj+7/F9ZbuuKCXWQp89KGHs9D82G4S7Nnfb",
"q9gCxfLS2OkraLBdHhsXdoOLnGmlaVWciM/Ch2j9hXLvNfYJhGXfJW82plUtmFVodaLsO6scm7XA8+1ESbXEt9wJhtCMYoZfIGe2YxzuKnlVWV",
"gBs90Bab826087FsriGkJRnWZlfs6ygz+KVtypBSXaA3i52kErg/J9OdiIFfIW0GpHuYEcbsf1iqd0+FwwztxbY4tixaC+8v23Pt8maYTVWq3e",
"gXVdO41/bbMb2B77E+Ovfxyt/QNoHSi0vhWsoVVQaO2flFY7Sr4ZJ2hxz01e6HGVQk5OIwwGQ7EYrJld6wj9zpb8FraLjSPmTOuZ1k9Qrdg073",
"BGsdnN3qBZycXDBnOQV8FYtlDtwpyXEa4/Mfz6TOtPoPUSxTcjCLGt2hFei2KElZxHKGcROqUlg4IQT9BrbtqwXLfoOVsCZ1o/xRDICk8brPKw",
"tOUVAdVu4Hu2MXbS5mtYSLOtzxeod77GFMDPkrlIP8YgN/IQWpkzrd+G1gbL98WcF82I3qbPIWRgyu8/YnlW7/zaS6vDTYs5rrXnGKFK/elyb5",
"NfjOo0/CitDNKV73J7mdN6sIBWVjG89tIqKMcOLPIJKCVyvcJJadVZAs9toZL006jaL+lEbcjWYhRgEeS36CYWOL7i26mZojcZVdJ+E7qKQRHN",
"OR4DbcdchyKJVCqdzuyUdDqViJCAQOZDtOKvI/oyb6InppX4UDlRmu/xPf7W5Lt0KFd/T1pCa/y9LpX49J48Ka2aURbkEcBUnhwqIadnIaePZB",
"FKmFyo+S0MmbTtPNGjrJ0OY21s3uPNtTlaS9Q5Ga8eIHc4kb55KJdKj1gedsnjY6lUfsikIj4Nr2ZpZRCT0F2gdBs59ewAY/MX+G4fS6/byV2K",
"r7wttNps3jzf7YnH5j02C2w021WuQ0rsd/mC33ZCqw+bAqoH67ndL4QxmheUfXcVjCdzeSmNkGxEKO7pJidx4YOcyepAScdi+VpwD62PN3/Jcp",
"cxSSt1zoOWVgZ5o+nH0uPD3c2tJH9tE/Hnm7uHx1Im4aWubJJWBvlSpdvbO7m4u9ubUjqweewBtNqv7MYClteOPgnHkyDxoFo3Q1pBQtKxIUOH",
"++al98/pyCWGtwHNaItlLrYcpm/znueEucq/NVmuDvtj9WtJRsl5IesExHPFGj8Q0wg7kEQoCL1GpZAk6w7IvCIIaG3jMl7qHNv73/hO/rRcPJ",
"imlT7Hq/ktlC49YAbvDpHb24dSOqRe2hytDAqkSzd0MXellMfg0EN06+67YzzOpUNhbPto3c6e/aNLQl8Y1kQu1WmIuza4EdmcxhfXHbbR7qts",
"Xeh1Ot1BTw13BVZhDZbeW7cNc69SGiE2VJ64Jt8XGsVsWOHV5kS2ZA3KwL9U9iS4Wkwr/PR4cxiqEpKPNyquZmjFtyB883irKeIuaugjMEsr10",
"8GQ8YSDAb9VzJUtk0irmSRb/pWWhn1WA0IUg4+vpDuynvzfJhLtUTdzbaJho3vmi4V2oLoF7KM2eZhds1hhuOGWK5YqVby8Usk9guUFcxWuoMO",
"BvXFaE+3167AFvDxasRVMAtlFJK+PVa3tbSCRXv3EVYJaxn/AboVfxF9fKCvdVvKhIxrb5ZWjFVtq8Ae0LCZrh+ZWqlxhyWwxQZEsWyhUtm88O",
"vH8+jsELeYzBdhll7XlkI2fk3x4iMX1x1Ww4flwLjZbowAm1fX1z6kYa8q8FsXu4RlM9nXPl+M29EvhW87Hobt71hLacWv5hstQKJJYDzCIj/T",
"uJYSiDFLKzaPU5oH4/Y/S6ltDg3ztLa3SYfsAN0X3jpYjXiQbiyTzKkisbWVVvpYdQRvx6Nj/q0PO07rrtwUdtN6geKaEhl6ssmfLHbe+j1dqa",
"Qtb71qThzS2JEP68IthwkCyfPbToWoeZlLOW/Vh1ndm/MC+2F0C0qwtThhgPZuAG8xrSmtHYlHWzDc2iJ4cKV5k6sl7aWVmKya5+LhMcFsq7t5",
"Whv1F2ORlm9g2QY/6FeS9O3DHV587wui9N7ze/ytBerYouzBsqMk36+zooWnvfJTbzetdpR/70kl9t/p2QH8BFTeuo2NUsW2sFznrQaPCzmM57",
"YdxnaEPQknNnXFB3joTOa8cFy/kfXIhrbN1KoRVtIKqlXzcn9MR8OhQCBwbSiBQCiapnH96yEsXX0frQwKZzSg3z5mwtsVgHlazWzr9Mx2hQLV",
"TzCX1WVl2T87oB7bl+ey8E3m21vCRLn+PlpzPaXELkUrPAFdltu1QVVHgHrFar3dh9Xfi35T86F2UpbZ7nxuvuc9B0WxWktrRKPvHqJ7y/LQuN",
"6WolLC/25awWR9oC2Ov27BcWU/eubVdBoR+1ZRw/4tmHllnMXBtphmE7QazrySJ+BpT0Pa7ZjtutJj97y3cU3NJCgyJsrSlXtYyJW1tKZKNHsJ",
"7fJABuJEYQ2tKTO6lUEencn6UEq4d9XbaloBtKJP1grH02pHofb2kPqP0crY/JXuv/a2A5+Qe2NNtNfMJBmZLTikG1/atYOCWCy1W11pzfd+Zr",
"/VfK0Z1Kck1+EuWjdM1ptHmL5i0ClpbVJa4XhanSg5oKOR6rSwvQ/R6jRHzr/b8Qq/f3GVeqfq35vNa0NXxe5hSwocuCibhbRijDIPlCWZMnN1",
"/82Dhta9oywGhXQmq2Ze4VhaG9tE/xJrsvIcoRW00vqtzol5TJK03z5C6wXybTyFho1p19i9x0jK9Wq/7ql26oabupMsQoNfnoTsl9EaerjTGg",
"L7S/JlDqJ1w2SF6SvvvgtZoVvrLKvZ0lRN2LPCEigoYVRYjfVrVVpqH6EVrNaGxtRmtZ/k0KdGW13lR5Pix2k/CQXEfIDWBvf8XCdPXxtfYCMh",
"60tppRHDQybLaWWQS2+yPkT3h7ge4MHi6sbS5AVB4J8b2tg2myW0ggtMKaDOV+NBje8k6NkbMbhJ65XWEOB6gtBWGvPaexMG8gisIVsfPeFtoB",
"7T6L31m3XaFNi7dN6mJVBnm93BgOxGCDsRCj39mm5faQmEdYjZLaYVGw46L2tpl+PqIzOv4VjYWGKxZK4yoAZDyqrNFtDKFJWkWa6XPHS+yli3",
"5mlae8VsLEa1JZ4t1PqcJrC0W8zGqWPCsWShrWrKxmsztrcqv3SPCMe/NSv5ZBzSCINBuGi13399anyHUZbWgQWI/bKWVjBZaVhvscnqtzp3YJ",
"f4kk0VV7DknBbRaldobbTZ0OUVc8Bay4a0gppT9wio89lNmzNYoDYR+G+s0Td1S6zWeVG1c9yMB6uqrC5Qf+b7lVxMq5GDycLz4PVZ8WC9f5kH",
"a4NW5h/7PFgOxm+aVgi8vnu81U5fuUw9mVZEDMJ2ZZptIp7kwGGraT0wMcmQVvwWUq/+r0Ee9v6h2+K0O5FTxbXxCon8dt0xVyiuNheaYGZ2gO",
"09gTXFsR2hkrxG0tp10laEJLYyz8GsHRzSfCt4v2p2QE9r2Mz1PWZpZZAjUdKMrx5vIiZXKbMqGpu5tKuGGaw0wXxfWq9rymugwceYTePwihqH",
"Qa03u8bmdKoKGtSgKVyLQp/v8L032LYd6YNzSThBrNAV+E6nK7zmDtyw5dNovS0lAqH9EjbpwXIhf0pnshrFXX8urSRvTsmB6lYs8gnYkE0ZZQ",
"GtNrsVtLJt2ldqkKlp81V4+ap8nDFoOHjWng6iFaJakoVKtUKWaDfcO5Psh5GHXILcwUsIfhqt+IdHM6KbHdhC64bJasZxZT2tThRXhhF1viJC",
"cLwH6wIVB8pLuRNDV9vF6VR3RttJa7D5qr4ErgyowGO7gnTVbQodZi0O061izJ8vSEwA265Drq+vdkUinpzWu7u/9oo2g2CHbo3gFz9tBZhxXH",
"2Gbo11ZL+5kkxsxeyAuscf18979jZIs6bxXlr7BUMdpnp5G+2a4X2/RMn+obRKuxAh+667Y98X5f0VtB4o22i9LUeiWpOVxF2b3zzBQlpDbFuh",
"tWYdrdRcVp0v5rZKNpuMk0Q85wG0DgrbQg2lqzY6NcOFay9R/HBaxfA/E4d8YAnBn0ArvsSjZkrgMXXYAt8W0hqstaWj620pP9OaOAEq07n7tk",
"MGPb5WxINtm7W0+qyk9dPkE2m9vTlUHrfQevdwQ9sMfz2kfAetWW4prR3racUGBj0HxLE7hKs32v23qpoj8PeiVYPYTcAyWm9L5QOlVE5vofVG",
"o1vBEogcgut3p9WGfJUDgpcaHNt5y8rt/3vRqpkuLYUv7NbQil/X0YMlbDzKKkUTj9q4q4dSKoBO7xP4JFrFhVBfDom0+y8lMutb0Gq7YI4Tm8",
"0crYEHreXosIZWk7MDZuwT8AmQVQo02QK3UdcX+Fs/h1Y8PM6/N9l6wzyuEFTzLWjdveLAIY5jpwmHljdDY/AQwtd3/NozX2ouqsXxj18Hid3B",
"bPe3uqI3pVttwkA6dOK5rM+jlbFdZdtvfLv+xO40Wumoqrhs9H4hreL+7ojx+o8U3xUy49RiUIpONnm4iex395mNwfplnW7FGj+QKmnTvx8fEj",
"7EMCemtf0ZtEIhsVyF44X3HfLWrWuSF76aVjL/dQ3Ls1cq1eNEXKvBoyzEYW6YhVVWJhWN7JHUw5ZobIuWCN4W1ZLRqte/zAUM/gRayQyPJxRP",
"ZndIrsJTkaGFr7YEYAGhZL7KC0KP5zvHCd/tv/Wei9nYbl4ZnSkAvJZLB8yXbst0MZM7cAitoEX9qQ+Ntnbv7qYOx5+F+JfMDiBTb0GIRMn11K",
"jtijif+lW0ks1dK71Bp/HEbothP0BggYN2V6gXYmj3KoM6p/5ft8rqgFvFcM0KTRahmsBqFa2EynBamztwW7qJOo7KdEFFitbkblodKKbiApuR",
"W0kraBWnc1eMwBUKKUWSYP4vpBXCJysCzx29C6HGNffU7HfyoV1bEGLLtXzz8RmoLRna2AL2IwdjKa3o4gJ5End69bp3tLWbVjXM81nI7YlqsS",
"XpqBbxFp9uJXe7LajEATbaNTEL9WtotUM093Gbu25ZEqMu1JI77ifDuFPl21sraA1rHa5ei3WrqF4D6c3RlnfnaGsXrYAPFbLq3EnrJcqrZPQq",
"NmsiBg/olmuaVlG1fwmtTtgw85lrfoaw7UHOs0v9OMD7/kFgaVo96Qca13Qk4GWspZWshx3Vjbbu9oy2dtGqWbHhhY+h7fuw266oQRYZ5jCnpp",
"XWrVKU31fQ6kRxtss2P0nqz28F366dJlAI1rO+09ukh9FKTGBNXF/pFrYW0EnKdRSt8Oe1frT1+Ji6/tg6WE6kvtzB5x4E8xHbj3ohUfC+Qu/Z",
"+kwX0+K8DFJJjF9Hqx3Fuc5T8/ME94xvp+16EUqlHx5LpceHhw/Tihi3ZrFqTP5GSDY2M93H0SqOtjL60VYm8qE1Bu0oVm821N3FqsnrbbXyx6",
"nMPNyjcYuyCKEMM4KPSypbun6hJcCgUI1nm81PxTV3sdMzgJAnEEmk0pnM7d3DPtlGKwrcPN5oHQw6uXk4nlb45E08bIy2tjmzdtFq0y5qwvFC",
"tQhhpDrJZnPFao8KPWm8sqFT69bruLq6BBllfQmtNsZX7H0urPjNNdi98JY0THF5Yb+YwG5JbF/JHdb92WVMYGv2eFol42UjdCDhMRxt7fQJ2K",
"mRE9mktNMTjAJLhR5Pb03KdYtOi0ZZNuTJF01IpdpTE/xfvsyDRSenfZoocy+7gP1lblC0a5cMPGTfNWKziFaybos+dOBuizNrJ61ObXAprENl",
"OFmvWxZHWU7geFoZrN7fu7290uWpKtS7xa+ZHYAZktfGZ9PaZIW8maUGbMz+VQC204r7yRHBI7aH2y0jNstoJc4sXejAzeNDyr/J625/q81e7B",
"+sK/B4TN6aygpai7y8Pdwu0ezaJxREwE5Pa/7zVSuu00s7ZslOdbt2ICKoeMKpDB6wiSO2j9qt6oTaTWnrflkQOkBf4UYM1D6IVjzOarcPdB02",
"WCEuB+1YQmuXO3gckhWLPDGtJ1KtonJlLKFVmx3jNRixeUPiiG3TKVA2R2uZciPs2IsQ+VIPOp9DGUZbB9BKYqEbB9FSZ9/VHR6/htaXjqR6Tk",
"7r5sbZn2e5WoCrnab19iHj2TZic/v8MCbTLXgRMFMFv+YU3y5fxsYYMHQgreBz7R4wi1hnO2+5SyV0+EtoZd9kzXNaWvGI8PAn62MC69cdvw0u",
"cmjiAYztUBPLjVkjR8e3Su5u2NbkeX+IRoN7ZsleKOrdPT2tdfbprRK0fQWt2BCotRsnofX5UFPAeJAFMYbm1sA2HqWZubLN/Bn7r7CXVnwT/N",
"lKH9YXZZ+en43HOM/PT0/P7Z4gwD5T1EyLuKeLdJBmT5e28u2bZk8X+dv+gaMsUolnts4L3YKSo41p7Ssl9lRaubry5VZaBfHE5/ZWWntqE7LS",
"V3y9eRrd2jVcY+ZQ8dPZBjfHxLGeSPbTSrbjg110xZ2nBgYi7khVq+RhD79LzfwCKr73pKO61H5ZNepber8s9VvKg0U2wd4jUiX4Sp4KAoX9sr",
"rSAb13ldb+gPrSuMkF+cS31y2rXySVenWxpS6arZotEj7TcJUXwzErocjGqruRaEqz7v/tY+RPoBWRVfhssCRuLl8obLrmC4V8LpuMBcHs0e6m",
"im9zTj2sKCWgMMifp76Ny3sNoazmWIcYDWRqdgBOwZWIw+ad6maIdqrEYjGnrNpGfZndQitVFZ/x2kMxam4iKWnyN/Y0tMJStgf5sNJlcETp5U",
"G7MIX/j6AVkjcvzRR26fz65trtX3Vl5jTeVnFuu36YxzX1aJRG8JduNaDvDqtJWslEwaXTvkMutyQR04cw5r9VoWPsG7a3nfHDNtZEQteMvGAv",
"LHvM7LDxDc35/Rb//uGD2HJGO0/9qbQ2m4fSujd+8CHwB9H6nQQWx6pJs769LLr8HrX60bTelKPfH9afSStYiBzZy/q1yVszCfn3phW2rGS+P6",
"w/k1bMRf+J7LOmbnZ0pvWDtGL79aF0F/0/P+HG/0haEZJjv8FN7kQ/itaXvRnZjc+g1TBZ++bmDtIMblKBn3HbfyatV/JcGLdvmYPvRuuTdu9P",
"Q2mynNW0psslIymXHm4yqcg1+gE260+lFWYXxNhrE4HJ34pWril0a9XKbqn9W+A5i2mNJIwkGgmHAv9A5uboz7R+dJAlLwvzPCjaGfRjaOX4dl",
"6396eBBGPZivA/dUtp3SUXP4XVn0mrE8UkQ+D5sJ17v5hWrleJmSvKn+Wt1a3bsgfsP4fUn0rrlZI5/vJ9/Ff7aeW6lSCsxLo3AQUmDpPdxql0",
"65nWT9at2XdWzqn5Lv6rvbQ2mi8xdGXS1rlE+QF7pvXPsFtz4oT80zfyX+2llR3kzQNmt4XUpW/OtP5kWm1yiDcnJH8OrXU+fmEeMBtD7+N9pv",
"Xn0iqv1PnvVzb4je7ZblobbfYQwOi0hx9K6yEZBuZpnYH8KFo9lTaJaOGLVwdsu/jZCUb7aH0+La265iqfPp60ckBXuF2f0tUuNF6DnIhWEz3E",
"ONwej8ftYJSjN25kkBf3Gng3779i3A7xH8ai+utaY84SMD/tZrMfYwk4tM10mWDH4bCMMEZEySeK10JuHajcAgmZ2F7pFOJwGP2p02HX8m4DIb",
"MzhlCUF/ec9OdX2K1PeJRlmlb7RYj98CiLIU30YlHaTj6SlFaH11B2d/mBSKHQfWs4mooyCqAf5dOlRNNDDsOWBhKw+WIm6lOOtgKkQHk4wV03",
"bB3Vd25t5bV3+7t4sHD7oiIsI9g2DVc0LX5sIbcLpaeGMhoOyWITDuZ4WEOt6VqViaW0wnvX4zkF/gzyjugeSiP3Rj8nWtMFaeRs2kqLR482Wm",
"uTtxswrVlTE6XzEh/Wrg7UUiufQgzVmgn6NrMDDAoNZ1JbXRABkBiRD4s1ofX3ertMh4mj41scKIpty8V8sViBLFaTH6pbMa30Q7fO6GhlGHcL",
"+nkBw76lctj46NYyvvF6tlhC583WY8dHxxQONFQrnyKlyjJD32XmlWECmM7ZYrEktLpQarZeYnZwJQmtmdVsRctyuST/LBaz1Xo9b3mPG3E5mP",
"B0DSWJD8h6uf7BtE5WC7mbZiudbmUcruF6NV+tZALWa/JwHk0rtgOmy9kSl7tazojC+TCtUD1RZRBapdYsV1NkOqolZCqqpf7RqBYXagEtuLHD",
"VtqBRzxj0pHraaucgPFPZk4pAkkW0je4deuh9yhjAJ7oGVX06kfTulzI7ZivdbS6UFl5Kket4WRN/l5aoFvxUFLVgv88whIYrqXqLyXdupRuiT",
"lam1xzsD9isFoX+OePRgwyyD2GPl7OS2KVI/D4Yw0Xlfr4fr1LVrN12XCfP4fLrfEzOBxuIrpxGTZaZ7K6WS1asIpByKEpBM5hjBxBWFwfujNK",
"sY79R265vFHVtJbABq3Qz0vxBTKEt2FrNZvP57O5jtbtTaabrV8wPD0c40d+NhpuT5YjBdNeHEb3BaZVVNEKrcv58iBam81nrt3hPzEaG79H4B",
"nCeEp0pkDPzrEVwIhNSAyHo7X8+lqsy+FIOFGerGV9u1xOA/h1rnU0Mi6dh4ruXoZ2l7mZlKKwyV2kT6I/aEpUf4KiVa/lhkt40/updc45NBfR",
"N8Kxxdu0rWqu9O+R3DF6WrEamIndCOMB5IFXmmj7q3ztajKpLEP/TTlG8Wm+cCQS9iJJc2w0xaVrilqW0jbKbhVpnSivO9O0YtI+NdMF0zohtI",
"5hG1eMWQqqh8mJRKOyv68svyHwvxnyTUJRiPjgjXUFcPs9kfTv3+L5IrrhaOY3lnQkrMUNpeVHQXpCRLDJSd5IipwTDZD+ValCKICLu/mdOnRv",
"eXKPArjYG1xuNMJoytVbSOJV8HF+jRuTVM0jVy2kLaIld5WeVtyxS6mlq1krAYW3hiAtuffEfookoNwMKVfz0iI/hxI3uOrpiO/AORK4AdBoyF",
"BySBUOUV+IJKRK9/fkcYN76vCkS/fl6Xp1GK2fm0WIX8VT0ovz2XQ2xneT0AoulumsBf3t8HpoWu+9PvC/Ucp1dY8yY0paDnwjJlMyKnaRvvBn",
"WuOpZJzOpuNWJiD2IH5SRuOparFO4WzyC3HBDidT+ZwR3F9JQeP/poYTsbjpuJwSr1pGHtSiqzHGmrqsfoK6QAGp1kitymRYjkraxYWimrPvUe",
"D3UDxyNmlFVHCgav/UV03SVB7XcButDhRdKK8o/M7OBDZ9sX78Qlc8XONWis7RwD9HlKrPJsOU2NghVqcJut6jzab8Rj58NKnwcoptBVC0kfJo",
"qrh16DcHPG5YW8mTf3CfV+vJt6NV9GA5VF23WhNayfBApTWt163w1ijTpuwIdx98P5ulEfgYMLriudhOm4kFTfHtZ2DboMBMbwgP4ZpwktiZZJ",
"af/DFMic4yfNJwLTmCluLPeldavo38F17aA0PqIb9sQcpEn6dHknabS8WK5TqI7tOc3bonFcDHzaHCafmWGlRtIVeNHqjoaWWQZ7xaKt0IfYAp93g9",
"bvk+eMsTbbnrUUbxD7pQiLi/cIWkUa94yARrWU3Fp3BsQtuUm7HcaDjvN9azYhPwF+DWKVO4+kU8ZxHxuxTYscvV6PvRCt4UlVbwwWzSuly30p",
"n075YK+Go5DaF7bJ5LMlsOo9M1WOsrfL/wYwye6wV4A/EFiE91Cd6xWYsBXgPTJeVwWOGz4Zr4JNy/c3zSUlLfS0CmRcxfh3tIylOHwUSA1pZa",
"DfwX0Cp/MVve499DQ3BjgAduLVcFyh2GyFOVoM5eLGdr5SrgGJpGxAk/B3kUN6vmIYp/B62iT0BpKemDYVp52TtQeCT3k1QuOF6Gkn8EJmlwmU",
"sCD677DGOGqzlfjoFW/K8k8+WE0LqkZQrniAWvVvP1KlUmZUlfLMh9IpUIJO7JEGW+mgQYxhFOifd5RgYU3023LrW6dW6gWzdlBmOG+8VMVbWj",
"8Xou6uY0fjvfL9Zz6caKD4Ho+VqD5wubDNMFVfRqMVuI82ezNVEgq/U4nbgnzp4VvnlDXFvQgfMVuU4qkUi3RmtVt7YWM8rJBrTKpc8W9/jtN1",
"nL/FEVWhD/B7bkEmojRMWzWCzVEb5soaRmYnuWULXfxCAiVXOQJ2kHrQj8rZQzkDi7RmlZKePKzcUmT+8TaXFcix+EkQ+eEnxX5qTVSt3XpCG4",
"EkAreebkW0hoXSw0TZkt1G5ewjMzmy8oX9uIzCg4UAv6lTzBv3EhvtFa+jiNfCNaJzCRBA/sguhW6ZNIzgatizmWxUpVESOvW2sJKIMJsBpSK/",
"lcfBtGw5EC5hyz5zK0BLxMZCqetIR5LfzemopqgDjL8MWAdRhZi5Zfajga4cHKPX4yhhq/LbEEVqolEBjLug1/iasyk3+crSchxqOzBLSCawIL",
"KjqgauKjuJqG9FXbQyvDeIegPlcaBdsCm5dhAtIjjouCEZhXshpAFzjEyyrdOCknZKeMRCvd95NNS2ClczpufCG+93HlF6IJMr0HE983nomG2y",
"iKvpVuVYweTGtGZ0PqaF1Jr0oicIwfrPpWWXHdkO6AH+eLNG6x6nAe4gG8IzNTVTfWK/4h1sSKnTzBDJUJdXNZozE+rw9DJxMSwL+WVxJ00/Gw",
"9Rv2HVKmy1vy4G+xHiZwH4cThJ7VAmY6WjKsy/U0BbERSpVn5C0SohqBLzXMyCqO1I3cUQddNeTzqFUDe8ixm1bQovdjam4F/lwQHKGL54obz+",
"v1OZTPqwSYU/JlgU/iLQiMVjOiXzCt4XJrpr4eyVR6GTdFvmer1aicSLVUk2u5HGLgh5RXJy0/arhTJ6NWGP+NaZ2IH+990lqz32JlIU8iJUuC",
"7EQlf0iJqwnvsASI5cVoXTfyK5b4BDLy38vV2I/cboda1mI1JKemVQ9lS7LgplJHzqUxnXzOcl3C7/uU9D5dKcz+jsqj8tRSftUDPfAkgo1KCg",
"5MJVMT26sprKPdKCoPFSXWKFfdTKxLQLHPl+uoUp54wG9StXvpjAVWru49tIKh7suMlmAFKIYTwRHrUgkm6cJYO64U56wHBSbyAG2Ji/W6XB7w",
"MJBRFllDlzbmlLH9bK2Ee4CM1X4ua79Yru9FwzWC73k4ILu8HJiLBNl3xIHQ914HSzc8UEmcQmTadDzCr98WbFAlOuG9LopWbBmNWv/EvIewJU",
"T1GfiuXVF5phxrOC8+0Z2haHV73diATKtvPbjOaDSeizKbY+sBRlkwRliLGnwlOoTIU+PwKg8N1lEM0UkL/KBMQy4vk1DBm7hc5M2nqNLFGvNL",
"NwK/2V0YCvUI8HzAkFFRvgZV26db8RMCkXiJ1ph6oufkDRaeqxPPunLH+BFPKNN966lPio0WdUwC3BmuiI5W0hSl58v4o5ehayZ9oejrEu3ZZb",
"QzhPJ0yneh1aWKOIcii2ODVtx0sq2QXxk5qMEGyptnPYyq3ru52mduUXEqZi1WaBCHQOtW4r36vZpvsx/HYMR5iP9FHgQtJYvEh00txqFooeUi",
"hZgo+CZA7eGWpVcKmiOy5zbjGKp6/jdxC9C0YpWGGM3MOSlk63hz7IE5pZ26VRZfejhTR0vTAIOi203mWQipD8kSrPFNY05PK/ieaVrddNvmJD",
"rMo94bRbc64J7T82X0x5+hW7H6085luVTCHcoxqlpawtvJQ37GPbKaq7rVo9OtEx9iPC6aVqzPwFkjDzhW67JolKTTlKkCd6c1JvdiOV9IA3tx",
"OEJOXkhT3SMvYQfD6XYhSj/hC7vFAbxWc27oVnwQTavLo6p9XFZLXzWXbnYgg9uv8bcO4YU0Gvo9tNG8IiPuiPpekspNyeWmfA4Ms2rbk5g3/F",
"hG/Kq2iWjdOniUptGtWJFqacVfaGiFI47MHfgulgDamB0wSjqiOqOl2hBp9fU7xvfLzWjtVoeh3arYk7LdaiThdEucjZE09WJKLDiXAthynYmI",
"PlUwDBnknywVuzWBq0LZrWAr6O3WMrlBFK0Jca5fsVszhtWiukE7Ic0grzKPgfDIUS6JvGJw5VZau1U/Oa7Y3MsU8jqwyVOe4TFmJhFi9tutZe",
"3LT+xVDa2Z4zNdvgWteKA9HI7VuYD1aDhM6YKu8E0sl4eqnhqWy6IbkWG8lE8APE7ejDKygU5zuaOJsmo8DhOJhBc53CNqgOyArItINEBNVJIV",
"5SIhmPouDyfKoD1M3DBMQPIL4HEd6K+F5Cl1UT6B1QgciLRPAGzHENWIBTQC8zlUTegWbpTbRVeN0VfNdV+m1HWrHKYmiSBCC3yDc8wjjOrvJc",
"/AYjVCRPPN5afaiyDHKJwIBDxUUKdC1ohcLiy1ezL0MJRPALOPq4kC0BSl5rgpUQZRLz/8RcShlkmO2JsD9hNoNYoYLOsMMpfW3yr6vhxyRNdK",
"dRQC92qkIRyz6W+NIPB8SictVwTx+9lsPIHUmjKZsBULWUj+VpH25XLiVfQ55RoHtUniAIhLU/G3zoYm/K0tilZxKteLEku5avLTN1eqps0dWE",
"EAvksbTyhrU3x1yeuJ+wE/tCQkXS53CDCnpmtSLgkyJo/gXPW3RqPgbyVzWqA4U2u9nzmyecs0Thtw16i0SlnBjj+BVl009nI2L23Qeq+ZBlrN",
"FhKt+L/3C3kCh57LWihzWZqZ18US3JokuliauVmPKcSxXgEjZERmGvFPrXQ0miL6cDmTVChtC8DbcyGPIOANMJbnsugKLeeGc1krmByhaYVG4e",
"F5Sa3aZKjOdqzHAYjGpmbmVouFIa0rdeaJzA+0RM98aibFaoswqw46mPLFVvdUMyW4Fqf3FuSlQM1lgQd3iGmdUT5d3DkLLa34Cy2tGPzoH0Ir",
"NX0uTrkb0Ko9ZrYcqkEgKZJ1BbPSyznucGlyftbySnECC+pEkVb8v8xUnIwXFRlMgMMsC5k1l2ldqV0N9xFAllJnQlMqfGSkDGsdVJwARgYrYF",
"wXIG8Y3ogTII0AWjUBEMSjurVqDsgdmKttWSz1tJK2iqEyUOxCDX6Q4g8WSrmr5YqUOxKtCRfYLeslqftyAaEWS1L1ltvhpuMExGqiyFzTrfNl",
"GemCKDLaL5bLP0S3/jZhCdxvsQSkmKWJ9ETP1MAnkn3IGFoCZGgfkQKdSMqdqAPG92QmQrYE1po82bJXsbuIU0x2+8+ou6DGYImRMEsl0MkgBk",
"u2BDRBXcTBFqarJtZ/XCIxOtoswg1LQApyHKpHLUbK7Ioa27VSy520/MpLylce6ys4SpGw15S+7w0tAW2AWkYToPbnWALpyXiilYxulGVwTEvD",
"CB3fupxNh2DjyfGturLHoi5xwHzicKJEos4mrbRXmolAQ3LkKJFpDeGyeGyc9tOpt6otsFDsAyVMnsS3rtTg1JS0nALWrbqaTEAh0d8M5dDb8L",
"1atTlUzSfGP3p1rUloaR1JpYRwxclfZTUyVlxrgOqn1Wwy/KcaKg3/etOt0WQ6hcpDZjdUHevljYq3YAy2ccu0TZmk4Qv6pv0RloAV2XXkloWi",
"6dI9/l8C1n3Yv2qGeEA4mind47MSEX0kvWFSgHimx+sJiSMoyEjUpjCJuQPRVKmEq5LeDNA3354waY+Zqm26WfRh/Ub9lIp4NM2SfvZlhhAo1U",
"o50EZC0eeK/ZQ7Zza+cNU2aZWmLR+33VTtUY6NZYwYOYnQsbEQ0v1cyte72eBIe+xm8hOyomr7ukOsuEN/cWZ3uYzLy6RJbsFqNU5Bahc6Ka3Z",
"walo7VSvvzbvWU4SdR2Sz70lUXan5ZJqtaRgcZhidVlVleOrZkE/Kb7C1XoaPvHSXrB5x//WT0IrK+R/7OJSB4lHHTzgIVb0myzWZpU4XNFyay",
"UHUrlPrG9Q7p1tnALWDhv+eyw27EHl+Wy+Mhhi/SkSAJt8NV9nTt04hvEX35vcJ6vXBsd1u8m/ycrYIq0k1m458Tv+KNXKIG8q3RqvweO6Hvkd",
"zMmv78v9vx7f/lzp9irxv8sy7pQlcHrt8+m0hGZKGHzoCyw7fMVYrlL7VKkWk9d/mz0HxFEWkTLzh1nqkJs+my8g1j114q1L/z/+Xu72esQLiA",
"AAAABJRU5ErkJggg=="};
        /// <summary>
        /// Second embedded PNG, joined and decoded the same way as the logo data but turned into
        /// the window icon instead.
        /// </summary>
        static readonly string[] MarkParts = {
        "iVBORw0KGgoAAAANSUhEUgAAAEAAAABACAYAAACqaXHeAAAM4ElEQVR42u1bfYxc11X/nXPfezOzH3aylu0EYRolIc7uulbaUFpAZKtAP1BVCN",
        "DZBKIIFWgNqCX+Sv2xtt++2BvXX7EtIqjVkiIhQroDSAkRhJS0WkBUhLqpSGbWDk3aOtRN4mabrHd33tc9hz/ezO7Y3jq76xlnq/pKI61m7rv3",
        "nN899/zOx1vgyvjJHnRZdlEl9PdzsVjEa+XyRfdc0durpVIJGB4WEOmPJwC+z30Ar+jt1VJ/v72UpYrDwwYASuWyIghk8QKgSn2Dg2PeldaVoPMFXT",
        "N0ZCVUVinZnxHln2bQMkA7ALi1KQlAEwJ9nUn+j9ScAvHLzw+sf3U2YEcGB22zrIOacdrF3l5qPOnu3QfeQS7/Ein3QfQ9gF5PzEvJdUHMF9lW",
        "oSLQJIFaeROMF0H8dSUZAcx/VLauP9VoGc2wCroUxVHpJZQyxdcMHVkp0DuItAjgfSaXawcRNLVQm0JFVFXf+l6rEhExMRMZB+QYQBU2jCbB9D",
        "WFlhCmj1eCz7ySIVE06OlZMBALAYCKw8NcP/E1+4+sVat/DGjRePllqgKJY6iIBZESwFAlENHMMSsuACKbMyOTqoJIFRCoEjEb9jwQM2wUvQ7g",
        "79XiLyo7Nnxz2iL6+wWAtg6AYtGgVLIA0DN0oIeMsw2KO00u50oUQay1AEBEdTtXAJkS2RcMgIkZIALqmKgCmpk/ADlvPtXXUlUBADbGcC4HG8",
        "UpoF+SRPeO7tpYrt0NU7fKpgLQ5/vOSBCkPb7fQfml2wFeb3JewVarUCAlVdNwyqKAEOCw64IcJ9MztZAkFkAnFDhLigQAlOAS0AlQB7sek2Nq",
        "81NIkmTr18CrW4cSWQIcUyhA4riq0KNafWOoEgQTdVmbB0Bmntqz98HbGfwQ53PdtlqFitjG01ZVIYA5lyMyBrZaVShGQfhvQJ+F4oSS+7KNwz",
        "dsV36iLY4tAEx5njFjYYfx8leRJqtAuBmgd0HxHhC6TaFAai0kilQBuWBPZmMKBUgYjUqafKqy876vwPd5Ln6B5uTsgkB7hg7tZMcJiAg2jlMi",
        "MvXnVdUSkTH5AiRNoFaeAeHvAHlKw/HRShDEC3FQPb7vUX5ZN2A/COhvE5v3suPChtXpPaePSNUaz3NUFZKmfmVg0/1zAYHeKggp9ffb3gceDJ",
        "yOzl3p2XELKAHEdVMHAJPPs43jlEAlgn7uuW0b/n02Z9Tj+x3U3rWSUlkBSbuUkAMAUkRgZ0wdfk0nx16tBMHEbPK8c+/h2wT6RwB9zHiea8Ow",
        "rlxNHhUFqdu5xKRnx4PywKbBug4LAYAAaJ//xfwPvNdfIuOuUJtSfTNVtey6hpihqf2H1MrQiR0bv9G4wOp9+zo95H7eWnk/Ae8FcBNUryFjcm",
        "TMOU5QrYVaG4HoFQAvqOozYPoKQu+ZSvCpcwDp2XP4FjI0wI75mIpAkqTRGoSMUU3TVyeSszd8NwjCBoc8fwBu/PTRXG5l8gK57ipNk0RBDFVy",
        "2tqMjeOXWGXjc9s2Ptb44Nq9R9+VqvweQX+DHPc6dhyo2LqSgIiCSKGaCUVEUCUwExkDMgbEJrtOafptJf5HBf3V6LZ7n23cp3vo8B1s6JDxvO",
        "vTqamMdlWFPM+VJPkO4vGbK0GQTNPvQq/AmqFD67hQ+Fy2hAJEsHH0iJXqn57Yvv31+vyb9xx6n+uYLaL66yaXZ4ljqE1lmsszlqCLhoLZfdZ6",
        "DEHGYfY82Ci0BHrMqu4f3b7hv6b33PrAMrO07ajJeXc3qphUoz8Y3bHh4Uu5AucywO5DHybX3AmFSyKPPz+wcbg+5cZtQ8tzSzvuJ+gn2XXZhu",
        "Hs1AVI7eQzMFSpZgHTSkOVCODZKNXk85AkEVV8Phqf3PmtvQNnZvzDkaJCP6pEiY3CR0/4W79cl71pNDibdXTv3v+rxst9gV3vHbY6ldHS+TRF",
        "RGQMk+uCiKEqgBWoZAdDbADD079luYCVjO4vWItNoY0kjr5rk/gPR3d+5l9nPeU5KD+/SHB42BRrf770wx/y8XXr0u77P9tj3Nw3yBivRo3OzP",
        "5qidmYXB4qFhLHryjwdQKeVdGTBD6jkKlMCG5TyHJiWq2EWwj4OXa9a4kNbBTW4w3TsHZqPM9RsbGN9d2juzZWbj12zLn+6qvltXKZRiq9Otdo",
        "0JkzAP39tjQTFRIAZeP+JufyblKdjJnIa6DGzElGUVWi8DEF/43ml/xnZdMnxubE/4cOdUlkfxGU/C6I73Da8gVbrWrNRzAROWkSx26h3ZV08r",
        "cAlDtOn9bSunXzrj04uIRBhO+RYWIFlJBCFdnJCGwYPoyUDj6/a+PobM71xIsvLom5owAAnkxUb77hhvG6GVc2bRoD8ASAJ3o/e7jbRtF9ZMzH",
        "iZlsHKcgAitAxhAB33870mGCKtYePNhmY37cae+4Xa0FmGHDsAy2ny5v2fTVc4KYfYdXW0sfINhfhmo3lJaDtC2zaZoC6RkQjSrRv7HI088PbD",
        "7R+Hzv3sPvB/GfmVxuDURAxiCZmvyq49qP/s/mzVO1mEIvFwDTccKtnzzmhtdN3sXG7RGRF/Ph2CPHg2Cq7oS6h478ijG4FyIf5Hw+Nx30iGRZ",
        "YM2UiBn14EiiMALxU9bi6OjA+qfra13r+21XF666m8m5UWxSKSxrf+T4unXJxQKdVleEZt24z/edsXy+U5H/czLOXWCGxBFUNb2AAmfu0wz/Ex",
        "z28oAINE0fJQr/pCsMz/6IDG/ByjerJkh9vm/Oqer299uePQf/1lt61V3x+Jt1pRtrBKLnCU3Zb+dQHojUW7LUid9849HKjs2/UxweNo1V5ZEg",
        "sJeifPOrwjVTXb1vX6eTmu+AzRKI1IOh6dSVXTczdzQUiazNcv9zU2wBs0DseOrY605u2XJ2rvx+WVhgNlqAKl0zOFj9gbvktPG8LlutxkrERO",
        "Q4hYJJq9VU4vg4VL+pNQ9OwLUgukWBW522NseGIVQ1JVUxnufZavX710xNVU/OlM2wOAEA1B8c5CAI0u7d+zdwar9k2tq7AMCGYTWNwmOAfL48",
        "cF9lVv4fOtCTRuEnCLTOKRQKWVUoGROV9SNBkPoAB7UUfHE3Rmpm2rv74CoyzkfAcCjWLz+3a8PJ2fzG+ff5nfcfXq0efQCEVKbCf6oEW0812/",
        "Rb02VSnf7UOzrns0NxeNjA97lxLlQJvs/F4WHT5/vOrN2hxrmXq6U3p26Q7zvwfb7se/s+9/m+cwGdXq4rcH4GduuxY256eqo9gbQUDBcszk+1",
        "TdYCoFllaXljpN7YuHHo6HKP0U8qvwbV1YBeBdXWWgORAPQGiE4q8T/HguFvDdx7pqGx0sLGSFYQBQDt3fvgvSCzzXjeShWB2rTW4Gi5p8lCZ+",
        "NkXaI4fhVq95a3bTya/apZmbUFABCKw1wsAqP/+/IXub39HqlWISI/OrxtnRVMh83M7HChAJmc/Ovun1318VIJQGnuLbI5m2uxWGSU+m355KmH",
        "TEfnPenERKLWKgFOrViRlbEuxyerCRgCHLVW04mJxHR03lM+eeohlPptsVjkplrAdH9gz8EPcb7wpI3ChGZ6+4uDkIDE5PKuhNUPl3ds/pe5Os",
        "Y5IVUql7XmAbZmRXxlLLahyoBqJuOMzM1qjUnv7oOrwHgBxPlaPZ8WGwRZf0FCCG4q79z88lxaY295ksXeXgIAYdzErpfPSrqLTvk6PQu7Xl4Y",
        "NzXK3pRkiFXbai1BXdDp6Dwfa3xZYl5WwJmsTc8GeQGJSHZVBMwmezdono+KWJzbJGm6rE4LnVJWtXVdI1EUqmoMneOJEhSqOc7nc7UmCZpdB2",
        "gtAKpKjkOqOqZhuMWoPh2TCefDaZ5K3kbR7cS8nxynS9NU520JbxsARApiVUnuruzY/OQlrPSXPQ8c+h6z+wRmGqtNHa3gcyHXZU2ilyrbNz3Z",
        "5/sOikVzQf7/Vp9aulvZvulJjaNvk+symlwNao0FqBJEAObOtZsOtI8E9032+L63fHBwXqd3BuCRIIjXHjjQbmNegqyPsOhrggARSZpak8+vTL",
        "viPQA2LPQdIQBIY7PH5LwVNgzPaZAuah9AREaiSI3nre8ZOvRuUn0KoEklIVLWiyfctTlEbYB+iD33NokibYXyraVBgCSOxXi528iY22p5+txp",
        "AJT1CuJIWuSrWg4AALDEoVXQAvt2SkBrTv5yAQCAzMLdVutTjsWX1l7mcQWAKwDM9TYy64+LUvORdc4AiJBB64veTYlFa7I2hwVKpVKNz/Q0kD",
        "UoVSVdlBWxrD9Pmawzsl8aDZZK1vd9DgY2HO/Zc/Bhd8nS31ebYlECYAyS8fGHKzs2H/eTNznIOs5NIdrpVzl6Hzh4J7H5BU3FAalC6e1FoiYD",
        "uSZBKl+rvcJLDSHlldHUUOv8F5UW02jGf6peGT9p4/8BcAovBsnRj1wAAAAASUVORK5CYII="};

        /// <summary>
        /// Stays null when both the override file and the embedded data fail to load, so any code
        /// that draws it has to check for null first.
        /// </summary>
        public static readonly Image Logo;
        /// <summary>
        /// Null under the same conditions as Logo, so forms that assign it as their icon must allow
        /// for a missing icon.
        /// </summary>
        public static readonly Icon AppIcon;
        /// <summary>
        /// Name of the first installed font from FindIconFont's preferred list, or null. Glyph
        /// returns null whenever this is null.
        /// </summary>
        public static readonly string IconFont;

        /// <summary>
        /// Static field initializers run before this body, so LogoParts and MarkParts are already
        /// filled in when they are read here. Each image sits in its own try, so a failure in one
        /// leaves the other, and the font lookup, unaffected.
        /// </summary>
        static Brand() {
            // Folder of the assembly file. Both override file names are looked up relative to it.
            string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Logo: an exe folder override wins, otherwise the embedded PNG
            try {
                // A logo.png placed in that folder replaces the embedded image without a rebuild.
                string f = Path.Combine(dir, "logo.png");
                // Image.FromFile keeps the file locked for as long as the image exists. Since Logo
                // lives for the whole process, the override file cannot be replaced while the
                // application runs.
                if (File.Exists(f)) Logo = Image.FromFile(f);
                else {
                    // The base64 text is split across many string literals that are concatenated
                    // in array order before decoding, so the pieces must stay in sequence. A
                    // malformed piece makes FromBase64String throw, and the catch turns that into
                    // a null Logo.
                    byte[] b = Convert.FromBase64String(string.Join("", LogoParts));
                    // The MemoryStream is left undisposed because an Image created from a stream
                    // needs that stream to stay open for as long as the image is used.
                    Logo = Image.FromStream(new MemoryStream(b));
                }
            } catch { Logo = null; }
            // App icon: override, then the embedded mark
            try {
                // A solvator.ico beside the executable takes precedence over the embedded mark.
                string f = Path.Combine(dir, "solvator.ico");
                if (File.Exists(f)) AppIcon = new Icon(f);
                else {
                    // Same join-and-decode step as for the logo, applied to MarkParts.
                    byte[] b = Convert.FromBase64String(string.Join("", MarkParts));
                    // Unlike the logo's stream, this bitmap is disposed once converted, because
                    // GetHicon produces a separate icon handle that no longer depends on it.
                    using (Bitmap bmp = new Bitmap(new MemoryStream(b))) {
                        AppIcon = Icon.FromHandle(bmp.GetHicon());
                    }
                }
            } catch { AppIcon = null; }
            // Runs after both images are handled. No try is needed here, because FindIconFont
            // catches its own errors and returns null.
            IconFont = FindIconFont();
        }

        /// <summary>
        /// The outer loop walks the preferred names and the inner loop walks the installed
        /// families, so the first name in the list that is installed wins. The order of families in
        /// the collection does not matter. Returns null when none is installed or when enumeration
        /// throws.
        /// </summary>
        static string FindIconFont() {
            // The Fluent font is tried before the MDL2 font; the second is used only when the
            // first is missing.
            string[] preferred = { "Segoe Fluent Icons", "Segoe MDL2 Assets" };
            try {
                // The collection is disposed after the search, and only the matched name string is
                // kept, never a FontFamily object.
                using (var fonts = new System.Drawing.Text.InstalledFontCollection()) {
                    foreach (string name in preferred)
                        foreach (System.Drawing.FontFamily f in fonts.Families)
                            if (f.Name == name) return name;
                }
            } catch { }
            return null;
        }

        /// <summary>
        /// Cached DPI factor. A value of 0 means "not yet measured", so the first call to S
        /// measures it and every later call reuses it, even if the display DPI changes afterwards.
        /// </summary>
        static float scale = 0f;
        /// <summary>
        /// Turns a design size given at 96 DPI into display pixels, for example S(34) = 51 at 144
        /// DPI. The first call also fixes the factor for the rest of the process.
        /// </summary>
        public static int S(int v) {              // scale a pixel size to the display DPI
            if (scale == 0f) {
                // Graphics.FromHwnd(IntPtr.Zero) gives a Graphics for the screen. Dividing its
                // DpiX by 96 gives 1.0 at 96 DPI, 1.25 at 120 DPI and 1.5 at 144 DPI.
                try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) scale = g.DpiX / 96f; }
                catch { scale = 1f; }
                // Clamps the factor at 1, so sizes are never shrunk below their design values on a
                // display reporting under 96 DPI. This line also covers the fallback from the
                // catch above.
                if (scale < 1f) scale = 1f;
            }
            // Math.Round rounds halves to the even integer by default: at scale 1.25, S(6) = 7.5
            // rounds to 8, but S(18) = 22.5 rounds to 22.
            return (int)Math.Round(v * scale);
        }
        /// <summary>
        /// cm / 2.54 gives inches, and times 96 gives pixels at 96 DPI. Multiplying by S(1000) /
        /// 1000 then applies the DPI factor to three decimals, because S itself returns an int. For
        /// example, at scale 1.5, Cm(2.54) = 1 × 96 × 1500 / 1000 = 144.
        /// </summary>
        public static int Cm(double cm) {          // control pixel size from a cm measurement
            return (int)Math.Round(cm / 2.54 * 96d * S(1000) / 1000d);
        }
        /// <summary>
        /// Returns a new Segoe UI Font in points on every call, so whoever receives it owns it.
        /// Point sizes are converted to pixels using the device DPI, which is why pt is not passed
        /// through S.
        /// </summary>
        public static Font UI(float pt, bool bold = false) {
            return new Font("Segoe UI", pt, bold ? FontStyle.Bold : FontStyle.Regular);
        }

        /// <summary>
        /// Returns a new px-by-px bitmap with ch centred in it, or null when no icon font was found
        /// or drawing throws. Callers must accept a null image, and the caller owns the returned
        /// bitmap.
        /// </summary>
        public static Image Glyph(char ch, Color color, int px) {
            if (IconFont == null) return null;
            try {
                // Created outside the using statements so it outlives them, while the Graphics,
                // Font, Brush and StringFormat are disposed. A new Bitmap starts fully
                // transparent, so only the glyph is painted.
                Bitmap bmp = new Bitmap(px, px);
                using (Graphics g = Graphics.FromImage(bmp))
                using (Font f = new Font(IconFont, px * 0.8f, FontStyle.Regular, GraphicsUnit.Pixel))
                using (Brush b = new SolidBrush(color))
                using (StringFormat sf = new StringFormat()) {
                    // Anti-aliased grid-fit rendering smooths the glyph's edges against the
                    // transparent background.
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                    // Centring on both axes inside the full px by px rectangle keeps the glyph in
                    // the middle whatever its own metrics are.
                    sf.Alignment = StringAlignment.Center; sf.LineAlignment = StringAlignment.Center;
                    g.DrawString(ch.ToString(), f, b, new RectangleF(0, 0, px, px), sf);
                }
                return bmp;
            } catch { return null; }
        }

        /// <summary>
        /// Builds a flat, borderless button whose width, its fixed height of 34 and its margins are
        /// design pixels scaled by S. For example, a width of 120 at scale 1.5 gives a 180 × 51 px
        /// button. The kind value is stored in Tag and read by Restyle.
        /// </summary>
        public static Button MakeButton(string text, char glyph, int kind, int width) {
            Button b = new Button();
            // UseVisualStyleBackColor is switched off so the theme does not replace the BackColor
            // that Restyle sets.
            b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0; b.UseVisualStyleBackColor = false;
            b.Size = new Size(S(width), S(34));
            b.Margin = new Padding(0, 0, S(6), S(6));
            // Tag must hold kind before SetButton runs below. Otherwise the first Restyle would
            // find no int and colour the button as kind 0.
            b.Font = UI(9, true); b.Cursor = Cursors.Hand; b.Tag = kind;
            b.TextImageRelation = TextImageRelation.ImageBeforeText;
            b.ImageAlign = ContentAlignment.MiddleCenter; b.TextAlign = ContentAlignment.MiddleCenter;
            // Recolouring on EnabledChanged lets a disabled button turn pale on its own, without
            // callers calling Restyle.
            b.EnabledChanged += delegate { Restyle(b); };
            // Applies the text, the 18 px glyph and the first styling in one place, the same path
            // used later to relabel the button.
            SetButton(b, text, glyph);
            return b;
        }

        /// <summary>
        /// Makes an icon-only button that is always kind 0, since Tag is fixed at 0. Its size is
        /// not set here, so it keeps the default Button size unless the caller changes it.
        /// </summary>
        public static Button MakeMiniButton(char glyph, string fallbackText) {
            Button b = new Button();
            b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0; b.UseVisualStyleBackColor = false;
            b.Tag = 0; b.Cursor = Cursors.Hand;
            b.Font = UI(8, true);
            // Uses a 16 px glyph, slightly smaller than the 18 px one on full buttons.
            Image icon = Glyph(glyph, Color.White, S(16));
            // Text is cleared so the image sits alone in the centre. If there is no icon font, the
            // fallback text is shown instead.
            if (icon != null) { b.Image = icon; b.ImageAlign = ContentAlignment.MiddleCenter; b.Text = ""; }
            else b.Text = fallbackText;
            b.EnabledChanged += delegate { Restyle(b); };
            // Applies the first styling directly, because this path never calls SetButton.
            Restyle(b);
            return b;
        }

        /// <summary>
        /// Can be called again on an existing button to change its label and glyph. The new image
        /// is assigned before the old one is disposed, so the button never holds a disposed image.
        /// </summary>
        public static void SetButton(Button b, string text, char glyph) {
            b.Text = text;
            Image old = b.Image;
            // The glyph may be null when there is no icon font, which leaves a text-only button.
            b.Image = Glyph(glyph, Color.White, S(18));
            if (old != null) old.Dispose();
            // Styling is reapplied so a relabelled button keeps its kind colour and enabled state.
            Restyle(b);
        }

        /// <summary>
        /// Recomputes all colours from Tag and Enabled on every call. A Tag that is missing or is
        /// not an int counts as kind 0.
        /// </summary>
        public static void Restyle(Button b) {
            int kind = b.Tag is int ? (int)b.Tag : 0;
            // Kind 0 is teal, 3 is green and 2 is danger red. Every other value, including 1 and
            // negative numbers, gets the inline RGB colour.
            Color c = kind == 0 ? Teal : (kind == 3 ? Green : (kind == 2 ? Danger : Color.FromArgb(91, 104, 110)));
            // The disabled colour overrides every kind, so all disabled buttons look alike.
            // ForeColor stays white in every case.
            if (!b.Enabled) c = Color.FromArgb(200, 207, 210);
            b.BackColor = c; b.ForeColor = Color.White;
            // The hover and press shades come from the final colour, so a disabled button also
            // gets a lighter hover shade and a darker press shade of its pale colour.
            b.FlatAppearance.MouseOverBackColor = ControlPaint.Light(c, 0.2f);
            b.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(c, 0.1f);
        }

        /// <summary>
        /// Gives a menu or tool strip item white text and an 18 px white glyph. With no icon font
        /// the Image becomes null, so the item shows only its text even though the display style is
        /// ImageAndText.
        /// </summary>
        public static void StyleItem(ToolStripItem it, char glyph) {
            it.ForeColor = Color.White;
            it.Image = Glyph(glyph, Color.White, S(18));
            it.DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
        }
    }
}
