// Placeholder for the game's sky shader (the art is not in the sources): the properties
// SkyController sets, drawn as a plain gradient from horizon to zenith.
Shader "ValviRo/StylizedSky"
{
    Properties
    {
        _Zenith ("Zenith", Color) = (0.25, 0.45, 0.85, 1)
        _Horizon ("Horizon", Color) = (0.7, 0.8, 0.95, 1)
        _Ground ("Ground", Color) = (0.35, 0.33, 0.3, 1)
        _SunDir ("Sun Direction", Vector) = (0, 1, 0, 0)
        _SunColor ("Sun Color", Color) = (1, 0.95, 0.8, 1)
        _CloudLit ("Cloud Lit", Color) = (1, 1, 1, 1)
        _CloudShade ("Cloud Shade", Color) = (0.6, 0.65, 0.7, 1)
        _Night ("Night", Range(0, 1)) = 0
        _Overcast ("Overcast", Range(0, 1)) = 0
        _CloudCover ("Cloud Cover", Range(0, 1)) = 0.5
    }
    SubShader
    {
        Tags { "Queue" = "Background" "RenderType" = "Background" "PreviewType" = "Skybox" }
        Cull Off ZWrite Off
        Pass
        {
            CGPROGRAM
            #pragma vertex vert
            #pragma fragment frag
            #include "UnityCG.cginc"
            fixed4 _Zenith, _Horizon;
            struct v2f { float4 pos : SV_POSITION; float3 dir : TEXCOORD0; };
            v2f vert (appdata_base v) { v2f o; o.pos = UnityObjectToClipPos(v.vertex); o.dir = v.vertex.xyz; return o; }
            fixed4 frag (v2f i) : SV_Target { return lerp(_Horizon, _Zenith, saturate(normalize(i.dir).y)); }
            ENDCG
        }
    }
}
