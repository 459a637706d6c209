// Image effect for MoodMachine: pass n grades the frame with the LUT slots 0 to n, in slot order,
// each blending the colour towards its LUT's colour by its intensity (times its mask where the
// slot's mask keyword is on).
Shader "Hidden/MoodMachine"
{
    Properties
    {
        _MainTex ("Base (RGB)", 2D) = "white" {}
    }

    CGINCLUDE
    #include "UnityCG.cginc"

    sampler2D _MainTex;
    sampler3D _LUTTexture0, _LUTTexture1, _LUTTexture2, _LUTTexture3;
    sampler2D _LUTMask0, _LUTMask1, _LUTMask2, _LUTMask3;
    float4 _LUTIntensities;
    float _LUTScale;
    float _LUTOffset;

    #ifdef LUT_0_MASK_ON
    #define MASK0(uv) tex2D(_LUTMask0, uv).r
    #else
    #define MASK0(uv) 1
    #endif
    #ifdef LUT_1_MASK_ON
    #define MASK1(uv) tex2D(_LUTMask1, uv).r
    #else
    #define MASK1(uv) 1
    #endif
    #ifdef LUT_2_MASK_ON
    #define MASK2(uv) tex2D(_LUTMask2, uv).r
    #else
    #define MASK2(uv) 1
    #endif
    #ifdef LUT_3_MASK_ON
    #define MASK3(uv) tex2D(_LUTMask3, uv).r
    #else
    #define MASK3(uv) 1
    #endif

    float3 ApplyLut(float3 color, sampler3D lut, float amount)
    {
        float3 graded = tex3D(lut, saturate(color) * _LUTScale + _LUTOffset).rgb;
        return lerp(color, graded, amount);
    }

    // count is a literal in each pass, so the slots it does not use are compiled out.
    float4 Grade(float2 uv, int count)
    {
        float4 color = tex2D(_MainTex, uv);
        color.rgb = ApplyLut(color.rgb, _LUTTexture0, _LUTIntensities.x * MASK0(uv));
        if (count > 1)
            color.rgb = ApplyLut(color.rgb, _LUTTexture1, _LUTIntensities.y * MASK1(uv));
        if (count > 2)
            color.rgb = ApplyLut(color.rgb, _LUTTexture2, _LUTIntensities.z * MASK2(uv));
        if (count > 3)
            color.rgb = ApplyLut(color.rgb, _LUTTexture3, _LUTIntensities.w * MASK3(uv));
        return color;
    }
    ENDCG

    SubShader
    {
        ZTest Always Cull Off ZWrite Off

        Pass
        {
            CGPROGRAM
            #pragma vertex vert_img
            #pragma fragment frag
            #pragma multi_compile LUT_0_MASK_OFF LUT_0_MASK_ON
            float4 frag(v2f_img i) : SV_Target { return Grade(i.uv, 1); }
            ENDCG
        }

        Pass
        {
            CGPROGRAM
            #pragma vertex vert_img
            #pragma fragment frag
            #pragma multi_compile LUT_0_MASK_OFF LUT_0_MASK_ON
            #pragma multi_compile LUT_1_MASK_OFF LUT_1_MASK_ON
            float4 frag(v2f_img i) : SV_Target { return Grade(i.uv, 2); }
            ENDCG
        }

        Pass
        {
            CGPROGRAM
            #pragma vertex vert_img
            #pragma fragment frag
            #pragma multi_compile LUT_0_MASK_OFF LUT_0_MASK_ON
            #pragma multi_compile LUT_1_MASK_OFF LUT_1_MASK_ON
            #pragma multi_compile LUT_2_MASK_OFF LUT_2_MASK_ON
            float4 frag(v2f_img i) : SV_Target { return Grade(i.uv, 3); }
            ENDCG
        }

        Pass
        {
            CGPROGRAM
            #pragma vertex vert_img
            #pragma fragment frag
            #pragma multi_compile LUT_0_MASK_OFF LUT_0_MASK_ON
            #pragma multi_compile LUT_1_MASK_OFF LUT_1_MASK_ON
            #pragma multi_compile LUT_2_MASK_OFF LUT_2_MASK_ON
            #pragma multi_compile LUT_3_MASK_OFF LUT_3_MASK_ON
            float4 frag(v2f_img i) : SV_Target { return Grade(i.uv, 4); }
            ENDCG
        }
    }

    Fallback Off
}
