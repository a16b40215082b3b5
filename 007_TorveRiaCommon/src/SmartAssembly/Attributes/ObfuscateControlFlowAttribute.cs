namespace SmartAssembly.Attributes
{
       /// <summary>
       /// Forces SmartAssembly to apply control-flow obfuscation to the annotated code.
       /// </summary>
       [System.AttributeUsage(
       System.AttributeTargets.All,
       Inherited = false)]
       public sealed class ObfuscateControlFlowAttribute : System.Attribute
       {
              /// <summary>
              /// Initializes a new instance of the <see cref="ObfuscateControlFlowAttribute"/> class.
              /// </summary>
              public ObfuscateControlFlowAttribute()
              {
              }
       }
}
