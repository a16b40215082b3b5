namespace SmartAssembly.Attributes
{
       /// <summary>
       /// Prevents SmartAssembly from obfuscating the annotated code.
       /// </summary>
       /// <remarks>
       /// Use it like: [DoNotObfuscate]
       /// </remarks>
       [System.AttributeUsage(
       System.AttributeTargets.All,
       Inherited = false)]
       public sealed class DoNotObfuscateAttribute : System.Attribute
       {
              /// <summary>
              /// Initializes a new instance of the <see cref="DoNotObfuscateAttribute"/> class.
              /// </summary>
              public DoNotObfuscateAttribute()
              {
              }
       }

       /// <summary>
       /// Prevents the SmartAssembly pruner from removing the annotated code.
       /// </summary>
       [System.AttributeUsage(
       System.AttributeTargets.All,
       Inherited = false)]
       public sealed class DoNotPruneAttribute : System.Attribute
       {
              /// <summary>
              /// Initializes a new instance of the <see cref="DoNotPruneAttribute"/> class.
              /// </summary>
              public DoNotPruneAttribute()
              {
              }
       }
}
