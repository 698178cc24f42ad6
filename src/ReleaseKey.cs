/*
 * Groups three compile-time string constants under the release-key name: an identifier, a modulus
 * and an exponent. They sit on a static class, so code can read them without an instance.
 */
namespace LabScavsLauncher {
    public static class ReleaseKey {
        public const string Id="e1f9d4395863e40b";
        /// <summary>
        /// These are const values, so referencing assemblies copy them in at compile time and must
        /// be rebuilt to pick up a change.
        /// </summary>
        public const string Modulus="jsLP2kJXGp54v1BeCmXQ1+dE6Xu5kaH83PTq0xDTJPgJiXOXg/SgugcqKJAeJXXc2zUuRuI0F3oQlLGrHeK8rc8LHXOeM48LwXs6LEk6J5dVtJ9g81CQBTmZ1jHlVVna43WuN5qiaB0UtONz1B3k3f30OVbm/ZAdM4hSf9wivsHdbUoYUP+GphFvkRJ6hYQBZBNO/jJTcU91qdLln9aG/W4V9Q6l+23ftxSq2OSuW2Z4Z4TlVOvii+mJzbBZyTo5Y1A1PA0Wwa55gWk2RX2eUQhh7qB6eDrCL7ncplMADgH7OEzHfBdRpTRu/gsTxuzAmATi3FTwGjPQTMey3J1PuMQPufHD4b2QnTtnbxx2tDIKyVKS4akZAjU2rY/9wk75BCL3gTYMC7KWOlEoZ5GRdSBd63/JcpeJVSQWtWYL34WNvTfMir1AznxKSSboGplyyrQi765cJSbpia/ntl5D1hLJs6ijcCZyg/csGyf8zD8/65/t2N9/yWlTP/LUkPFT";
        public const string Exponent="AQAB";}
}
