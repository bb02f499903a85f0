var arrLeague = [137,'英冠','英冠','Championship','2025-2026','#3366CC','league/137.png','英格兰冠军联赛',24,46,'英格兰第二级别联赛'];
