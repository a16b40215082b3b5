/*{
  "DESCRIPTION": "Pulsing rings that breathe with the music",
  "CREDIT": "TorveRia example",
  "ISFVSN": "2",
  "CATEGORIES": ["Generator", "Audio"],
  "INPUTS": [
    { "NAME": "speed", "TYPE": "float", "DEFAULT": 0.5, "MIN": 0.1, "MAX": 2, "LS_GROUP": "@en=Motion|ru=Движение", "LS_UNIT": "Hz" },
    { "NAME": "rings", "TYPE": "long", "VALUES": [2, 4, 8], "LABELS": ["@en=Few|ru=Мало", "@en=Some|ru=Несколько", "@en=Many|ru=Много"],
      "LS_GROUP": "@en=Motion|ru=Движение", "LS_THUMB": { "SIZE": 64 } },
    { "NAME": "punch", "TYPE": "float", "DEFAULT": 1, "MIN": 0, "MAX": 4, "LS_GROUP": "@en=Sound|ru=Звук",
      "LS_ENABLE_IF": { "rings": [4, 8] } },
    { "NAME": "tint", "TYPE": "color", "DEFAULT": [1, 0.4, 0.1, 1] }
  ],
  "LS_AUDIO": "optional",
  "LS_GROUPS": { "Motion": { "OPEN": true }, "Sound": { "OPEN": false } },
  "LS_LOOP": "rings / speed",
  "LS_THUMB": { "TIME": 0.5 }
}*/

uniform float TIME;

void main() {
    vec2 p = isf_FragNormCoord - vec2(0.5);
    float r = length(p) * float(rings);
    float wave = 0.5 + 0.5 * sin(6.2831 * (r - TIME * speed));
    float boost = 1.0 + punch * RMS;
    gl_FragColor = vec4(tint.rgb * wave * boost, 1.0);
}
